/*
 * Exercises planner tasks through IPlannerService in a fresh signed-in app per test. It saves
 * tasks with lists, categories and links to projects, goals, assets and transactions. It completes
 * a recurring task into its next occurrence, undoes a completion, and filters and sorts task
 * lists. Goals and assets are inserted with raw SQL, and their RETURNING id feeds the task draft.
 * Every check reads back through the same service, so the tests cover both stored values and the
 * labels and counts the views compute.
 */
using NorlaVia.Application.Planner;
using NorlaVia.Application.Projects;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Planner;

public sealed class PlannerTaskTests
{
    [Fact]
    public async Task A_recurring_task_with_its_links_and_expense_completes_into_the_next_occurrence()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var planner = app.Get<IPlannerService>();
        var list = await planner.SaveListAsync(new PlannerListDraft(null, "Dom", "#3366ff", 1, false));
        var category = await planner.SaveCategoryAsync(new PlannerCategoryDraft(null, "Opłaty", null, 1, false));
        // The id app.Category gives for 'Czynsz' becomes the task's financial category and also
        // tags the expense below. The detail therefore reports 'Czynsz' as FinancialCategoryName.
        var rent = app.Category("Czynsz");
        var projectId = (await app.Get<IProjectService>().SaveAsync(new ProjectDraft(null, "Remont", null, "PLN", null, null, null, "ACTIVE", null))).Id;
        // Goal and asset rows are written directly with the bootstrap user and organisation ids.
        // The scalar text of RETURNING id is parsed into the key the task draft needs.
        var goalId = int.Parse(app.Scalar($"""
            INSERT INTO portfolio_goals (user_id, scope, name, goal_type, target_amount, current_amount, source_kind, is_dedicated, priority, status, created_at, updated_at)
            VALUES ({app.Bootstrap.UserId}, 'SHORT', 'Poduszka', 'SAVINGS', '1000', '0', 'ACCOUNT', 0, 'HIGH', 'ACTIVE', '2026-01-01', '2026-01-01') RETURNING id;
            """));
        var assetId = long.Parse(app.Scalar($"""
            INSERT INTO assets (account_id, user_id, name, asset_type, currency, is_active, sort_order, created_at, updated_at)
            VALUES ({app.Bootstrap.OrganizationAccountId}, {app.Bootstrap.UserId}, 'Mieszkanie', 'REAL_ESTATE', 'PLN', 1, 0, '2026-01-01', '2026-01-01') RETURNING id;
            """));
        // The draft uses lower-case 'high' and 'monthly', a due date of 2026-12-10 at 09:30 and an
        // end date of 2027-06-30. The spawned task shows them stored as HIGH and MONTHLY.
        var task = await planner.SaveTaskAsync(new PlannerTaskDraft(
            null, "Czynsz za mieszkanie", list.Id, category.Id, rent, "high", new DateOnly(2026, 12, 10), "przelew", "monthly", 1, null, true, 3,
            new TimeOnly(9, 30), new DateOnly(2027, 6, 30), projectId, goalId, assetId));
        var expense = app.Transaction("EXPENSE", 2100m, "2026-12-09", "Wspólnota", ("category_id", rent));
        // An income of the same 2100 is added so that the search for '2100' shows only the expense
        // is offered as a candidate.
        app.Transaction("INCOME", 2100m, "2026-12-09", "Wspólnota zwrot");

        var candidates = await planner.SearchTransactionsAsync("2100");
        await planner.LinkTransactionAsync(task.Id, expense);
        // Completing the monthly task moves its date by one month, from 2026-12-10 09:30 to
        // 2027-01-10 09:30. That is still before the end date, so a new task is spawned in the
        // same series, with SpawnedFromTaskId pointing back to the original.
        var completed = await planner.CompleteTaskAsync(task.Id);
        var open = await planner.ListTasksAsync("inbox");
        var done = await planner.ListTasksAsync("completed");
        var options = await planner.GetFormOptionsAsync();

        Assert.Equal([expense], candidates.Select(candidate => candidate.Id));
        Assert.Equal("Utworzono kolejną sprawę z terminem 2027-01-10 09:30.", completed.Message);
        var next = completed.SpawnedTask!;
        Assert.Equal((new DateOnly(2027, 1, 10), "HIGH", "MONTHLY", completed.Task.SeriesId, task.Id), (next.DueDate, next.Priority, next.RecurrenceKind, next.SeriesId, next.SpawnedFromTaskId!.Value));
        var detail = completed.Task;
        Assert.Equal(("Dom", "Opłaty", "Czynsz"), (detail.ListName, detail.CategoryName, detail.FinancialCategoryName));
        Assert.Equal(("Remont", "Poduszka", "Mieszkanie"), (detail.ProjectName, detail.GoalName, detail.AssetName));
        Assert.Equal((2100m, "PLN", "Wspólnota"), (detail.LinkedTransactionsTotal, detail.LinkedTransactionsCurrency, detail.LinkedTransactions.Single().Payee));
        // The link stays with the completed task. The open inbox holds only the spawned task, with
        // 0 links. The completed list shows the original with 1 link, the Polish priority label
        // and its list name.
        Assert.Equal((next.Id, 0), (open.Single().Id, open.Single().LinkedTransactionCount));
        Assert.Equal((task.Id, 1, "Wysoki", "Dom"), (done.Single().Id, done.Single().LinkedTransactionCount, done.Single().PriorityLabel, done.Single().ListName));
        Assert.Equal(["Remont", "Poduszka", "Mieszkanie"], options.Projects.Concat(options.Goals).Concat(options.Assets).Select(option => option.Name));
        // Linking the same expense to the next occurrence is refused while it is linked to the
        // completed task.
        await Assert.ThrowsAsync<PlannerValidationException>(() => planner.LinkTransactionAsync(next.Id, expense));
    }

    /// <summary>
    /// Without an edit, undo deletes the spawned task. After an edit (a new title), the spawned
    /// task is kept and the message says so.
    /// </summary>
    [Theory]
    [InlineData(false, true, "Usunięto automatycznie utworzoną kolejną sprawę.")]
    [InlineData(true, false, "Kolejna sprawa z cyklu została już zmieniona — pozostawiono ją bez zmian.")]
    public async Task Undoing_a_completion_removes_the_next_occurrence_only_while_it_is_untouched(bool editNext, bool removed, string message)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var planner = app.Get<IPlannerService>();
        // A weekly task due Monday 2026-12-07 with mask 1 | 4 spawns its next occurrence on
        // 2026-12-09, as the first assertion checks.
        var task = await planner.SaveTaskAsync(new PlannerTaskDraft(null, "Podlać kwiaty", null, null, null, "LOW", new DateOnly(2026, 12, 7), "", "WEEKLY", 1, 1 | 4, false, null));
        var next = (await planner.CompleteTaskAsync(task.Id)).SpawnedTask!;
        if (editNext)
        {
            await planner.SaveTaskAsync(new PlannerTaskDraft(next.Id, "Podlać kwiaty i storczyk", null, null, null, "LOW", next.DueDate, "", "WEEKLY", 1, 1 | 4, false, null));
        }

        // Undo reopens the original in both cases: CompletedAt is null and the task is back in the
        // open list. Only the survival of the spawned task depends on the edit.
        var result = await planner.UncompleteTaskAsync(task.Id);

        Assert.Equal(new DateOnly(2026, 12, 9), next.DueDate);
        Assert.Equal((removed, message, null), (result.SpawnedTaskRemoved, result.Message, result.Task.CompletedAt));
        Assert.Equal(removed ? [task.Id] : [task.Id, next.Id], (await planner.ListTasksAsync("open")).Select(row => row.Id).Order());
    }

    [Fact]
    public async Task Task_lists_filter_by_state_list_and_priority_and_sort_by_due_date_then_priority()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var planner = app.Get<IPlannerService>();
        var home = (await planner.SaveListAsync(new PlannerListDraft(null, "Dom", null, 1, false))).Id;
        var work = (await planner.SaveListAsync(new PlannerListDraft(null, "Praca", null, 2, false))).Id;
        // Due dates are relative to today, so the expected order holds on any run date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        async Task<long> AddAsync(string title, long list, string priority, DateOnly? due) =>
            (await planner.SaveTaskAsync(new PlannerTaskDraft(null, title, list, null, null, priority, due, "", "NONE", 1, null, false, null))).Id;
        // Fixture: Home gets an undated HIGH task and a LOW task due tomorrow. Work gets a HIGH
        // task due tomorrow and a NONE task due yesterday. A MEDIUM task due today in Home is
        // completed at once.
        await AddAsync("bez terminu", home, "HIGH", null);
        await AddAsync("jutro niski", home, "LOW", today.AddDays(1));
        await AddAsync("jutro wysoki", work, "HIGH", today.AddDays(1));
        await AddAsync("wczoraj", work, "NONE", today.AddDays(-1));
        await planner.CompleteTaskAsync(await AddAsync("zrobione", home, "MEDIUM", today));

        async Task<string[]> TitlesAsync(string filter, long[]? lists = null, string[]? priorities = null) =>
            (await planner.ListTasksAsync(filter, lists, null, priorities)).Select(task => task.Title).ToArray();

        // Order is by due date, earliest first, then priority within a day (HIGH before LOW), with
        // undated tasks last. The completed task is left out.
        Assert.Equal(["wczoraj", "jutro wysoki", "jutro niski", "bez terminu"], await TitlesAsync("inbox"));
        Assert.Equal(["zrobione"], await TitlesAsync("completed"));
        // The 'idle' filter yields only the task without a due date.
        Assert.Equal(["bez terminu"], await TitlesAsync("idle"));
        Assert.Equal(["jutro niski", "bez terminu"], await TitlesAsync("open", [home]));
        Assert.Equal(["jutro wysoki", "bez terminu"], await TitlesAsync("open", null, ["HIGH"]));
        // Each list counts two open tasks; the completed task in Home is not counted.
        Assert.Equal([2, 2], (await planner.ListListsAsync()).Select(list => list.OpenTaskCount));
        // Home still holds tasks, so deleting it is refused.
        await Assert.ThrowsAsync<PlannerValidationException>(() => planner.DeleteListAsync(home));
    }
}
