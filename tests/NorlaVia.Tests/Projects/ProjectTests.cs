/*
 * Checks projects through IProjectService, together with the planner tasks and transactions
 * attached to them. It covers creation from a template, the planned-budget and spending totals
 * that the detail and overview compute, draft validation, deletion rules and renaming.
 * Transactions are written with app.Transaction and tied to a project through their project_id
 * column. Totals are read back from GetAsync and GetOverviewAsync. Item edits go through the Draft
 * helper, so an item keeps every field except those replaced with 'with'.
 */
using NorlaVia.Application.Planner;
using NorlaVia.Application.Projects;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Projects;

public sealed class ProjectTests
{
    [Fact]
    public async Task A_project_from_a_template_gathers_its_plan_spending_and_completed_tasks()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var projects = app.Get<IProjectService>();
        var template = (await projects.GetFormOptionsAsync()).Templates.Single(option => option.Name == "Remont mieszkania");

        // An empty name with a template id gives the project the template's name and its four
        // items.
        var project = await projects.SaveAsync(new ProjectDraft(null, "", null, "PLN", 20000m, new DateOnly(2026, 3, 1), null, "ACTIVE", template.Id));
        var items = project.Items.ToList();
        // Only the first two items get amounts, 6000 + 2500 = 8500 planned. The first is also
        // marked completed, so 1 of the 4 items is done.
        await projects.SaveItemAsync(project.Id, Draft(items[0]) with { PlannedAmount = 6000m, CompletedAt = new DateTime(2026, 3, 10) });
        await projects.SaveItemAsync(project.Id, Draft(items[1]) with { PlannedAmount = 2500m });
        app.Transaction("EXPENSE", 1200m, "2026-03-12", "Castorama", ("project_id", project.Id));
        // The 300 income is linked to the project but not added to SpentTotal, which stays at the
        // 1200 expense.
        app.Transaction("INCOME", 300m, "2026-03-13", "Zwrot", ("project_id", project.Id));
        var planner = app.Get<IPlannerService>();
        var task = await planner.SaveTaskAsync(new PlannerTaskDraft(null, "Zamówić ekipę", null, null, null, "HIGH", null, "", "NONE", 1, null, false, null, ProjectId: project.Id));
        // A completed task tied to the project appears in the detail's CompletedTasks with its
        // priority label.
        await planner.CompleteTaskAsync(task.Id);

        var detail = (await projects.GetAsync(project.Id))!;
        var overview = await projects.GetOverviewAsync();

        Assert.Equal(("Remont mieszkania", 4), (detail.Name, detail.Items.Count));
        Assert.Equal(["Materiały budowlane", "Robocizna", "Meble i wyposażenie", "Wywóz gruzu"], detail.Items.Select(item => item.Name));
        Assert.Equal((8500m, 1200m, 1), (detail.PlannedExpense, detail.SpentTotal, detail.ItemsCompletedCount));
        // Linked transactions come newest first: the 2026-03-13 refund, then the 2026-03-12
        // expense.
        Assert.Equal(["Zwrot", "Castorama"], detail.LinkedTransactions.Select(txn => txn.Payee));
        Assert.Equal(("Zamówić ekipę", "Wysoki"), (detail.CompletedTasks.Single().Title, detail.CompletedTasks.Single().PriorityLabel));
        var row = overview.Items.Single();
        // ProgressPercent 25 matches one completed item out of four. Spending over plan would give
        // about 14 (1200 / 8500).
        Assert.Equal((8500m, 1200m, 25m, "Aktywny"), (row.PlannedBudget, row.SpentTotal, row.ProgressPercent, row.StatusLabel));
        Assert.Equal((1, 1, 8500m, 1200m), (overview.Summary.Count, overview.Summary.ActiveCount, overview.Summary.TotalPlanned, overview.Summary.TotalSpent));
    }

    [Fact]
    public async Task Planned_budget_counts_expense_items_and_falls_back_to_the_project_budget()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var projects = app.Get<IProjectService>();
        // This project has a 90000 budget and three items: a 40000 expense, a 30000 income and an
        // expense without an amount. Its planned budget counts only the expense amount, 40000,
        // ignoring the income, the missing amount and the project budget.
        var withItems = await projects.SaveAsync(new ProjectDraft(null, "Wesele", null, "PLN", 90000m, null, null, "DRAFT", null));
        await projects.SaveItemAsync(withItems.Id, new ProjectItemDraft(null, "EXPENSE", "Sala", 40000m, null, null, "", 1, null, null, null));
        await projects.SaveItemAsync(withItems.Id, new ProjectItemDraft(null, "INCOME", "Prezenty", 30000m, null, null, "", 2, null, null, null));
        await projects.SaveItemAsync(withItems.Id, new ProjectItemDraft(null, "EXPENSE", "Muzyka", null, null, null, "", 3, null, null, null));
        // This project has no items, so its planned budget falls back to the 7000 project budget.
        var budgetOnly = await projects.SaveAsync(new ProjectDraft(null, "Wakacje", null, "PLN", 7000m, null, null, "ACTIVE", null));

        var rows = (await projects.GetOverviewAsync()).Items.ToDictionary(item => item.Name);

        // No item is completed here, so progress is 0.
        Assert.Equal((40000m, 0m), (rows["Wesele"].PlannedBudget, rows["Wesele"].ProgressPercent));
        Assert.Equal((7000m, 0), (rows["Wakacje"].PlannedBudget, rows["Wakacje"].ItemsCount));
        Assert.Equal(40000m, (await projects.GetAsync(withItems.Id))!.PlannedExpense);
        Assert.Equal(7000m, (await projects.GetAsync(budgetOnly.Id))!.PlannedExpense);
    }

    [Fact]
    public async Task Invalid_drafts_and_deleting_a_project_with_transactions_are_refused()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var projects = app.Get<IProjectService>();
        // Each case breaks one field of this valid draft: a blank name, an unknown status, a
        // negative budget, currency EUR, or a template id with no template. The exception's Field
        // names the failing input.
        var good = new ProjectDraft(null, "Dom", null, "PLN", null, null, null, "ACTIVE", null);
        (ProjectDraft Draft, string Field)[] cases =
        [
            (good with { Name = " " }, "name"),
            (good with { Status = "OPEN" }, "status"),
            (good with { BudgetTotal = -1m }, "budget_total"),
            (good with { Currency = "EUR" }, "currency"),
            (good with { TemplateId = 99 }, "template_id"),
        ];
        foreach (var (draft, field) in cases)
        {
            Assert.Equal(field, (await Assert.ThrowsAsync<ProjectValidationException>(() => projects.SaveAsync(draft))).Field);
        }

        var kept = await projects.SaveAsync(good);
        var deleted = await projects.SaveAsync(good with { Name = "Pusty" });
        await projects.SaveItemAsync(deleted.Id, new ProjectItemDraft(null, "EXPENSE", "Pozycja", 10m, null, null, "", 1, null, null, null));
        // Only the kept project gets a transaction; the other has just an item.
        app.Transaction("EXPENSE", 50m, "2026-03-01", "Sklep", ("project_id", kept.Id));

        // A project with a linked transaction cannot be deleted. The one with only an item can,
        // and its item goes with it, leaving project_items empty.
        await Assert.ThrowsAsync<ProjectValidationException>(() => projects.DeleteAsync(kept.Id));
        await projects.DeleteAsync(deleted.Id);

        Assert.Equal(["Dom"], (await projects.GetOverviewAsync()).Items.Select(item => item.Name));
        Assert.Equal("0", app.Scalar("SELECT COUNT(*) FROM project_items"));
    }

    [Fact]
    public async Task An_edited_project_keeps_its_new_name()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var projects = app.Get<IProjectService>();
        var draft = new ProjectDraft(null, "Dom", null, "PLN", null, null, null, "ACTIVE", null);
        var kept = await projects.SaveAsync(draft);

        // Saving with the existing Id updates that row rather than adding one, so the overview
        // lists a single project under the new name.
        var edited = await projects.SaveAsync(draft with { Id = kept.Id, Name = "Dom letniskowy" });

        Assert.Equal("Dom letniskowy", edited.Name);
        Assert.Equal(["Dom letniskowy"], (await projects.GetOverviewAsync()).Items.Select(item => item.Name));
    }

    /// <summary>
    /// Copies every field of a loaded item into a draft with the same Id, so SaveItemAsync updates
    /// that item instead of adding one.
    /// </summary>
    private static ProjectItemDraft Draft(ProjectItemDetail item) =>
        new(item.Id, item.Type, item.Name, item.PlannedAmount, item.PlannedDate, item.CategoryId, item.Currency, item.SortOrder, item.Note, item.Link, item.CompletedAt);
}
