/*
 * Exercises the goal services end to end against a test app: goals built from templates or drafts,
 * their manual movements, linked expenses, dedicated sharing of one account's balance, monthly
 * budget plans on a category, and the suggestions built from listed goals. Each test signs in,
 * creates accounts, categories or portfolios through the app helpers, saves goals with the Draft
 * helper, and then reads lists, details or overviews back to check the derived amounts. Goal, plan
 * and suggestion calls in the tests pass the same horizon code, and the suggestion builder works
 * only on items already returned by a list call.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Goals;

public sealed class GoalTests
{
    /// <summary>
    /// Taken from the local clock, so every due date is relative to the day the tests run.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public async Task A_life_goal_from_a_template_tracks_its_movements_expenses_and_suggestions()
    {
        // Each test gets its own app, and the await using disposes it when the test ends.
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        var account = app.Account("Konto oszczędnościowe", 5000m);
        var templates = app.Get<ILifeGoalsTemplateService>();
        // Single throws unless exactly one template matches this age group and category.
        var template = (await templates.ListAsync("25_39", "HOUSING")).Single();
        var options = await goals.GetFormOptionsAsync();

        // The goal takes its name, default priority and description from the template, with the
        // account as its primary source.
        var goal = (await goals.SaveAsync(Draft(template.Name, 10000m, Today.AddYears(2), [new GoalSourceDraft("ACCOUNT", account, true)]) with { Priority = template.PriorityDefault, Note = template.Description }))!;
        // Due yesterday, so it is overdue; the lower-case source type is accepted too.
        var late = (await goals.SaveAsync(Draft("Wakacje", 2000m, Today.AddDays(-1), [new GoalSourceDraft("account", account, false)])))!;
        // IN 1,500 minus OUT 500 leaves 1,000, which is 10% of the 10,000 target, with 9,000
        // remaining.
        await goals.AddMovementAsync("SHORT", goal.Id, new GoalMovementDraft("IN", Today.AddDays(-10), 1500m, "premia"));
        await goals.AddMovementAsync("SHORT", goal.Id, new GoalMovementDraft("OUT", Today.AddDays(-5), 500m, ""));
        await goals.AddMovementAsync("SHORT", late.Id, new GoalMovementDraft("IN", Today.AddDays(-3), 300m, ""));
        // A 400 expense linked to the goal shows up as a realized expense but does not lower the
        // current amount of 1,000.
        app.Transaction("EXPENSE", 400m, Today.AddDays(-2).ToString("yyyy-MM-dd"), "Notariusz", ("goal_id", goal.Id));
        // Removes the overdue goal's only movement, so it ends with an amount of 0 and no
        // movements.
        await goals.DeleteMovementAsync("SHORT", late.Id, (await goals.GetAsync("SHORT", late.Id))!.Movements.Single().Id);

        var list = (await goals.ListAsync("SHORT")).ToDictionary(item => item.Name);
        var detail = (await goals.GetAsync("SHORT", goal.Id))!;
        var overview = await goals.GetOverviewAsync("SHORT");
        // Build is synchronous and works only on the list items passed in.
        var suggestions = app.Get<IGoalSuggestionService>().Build("SHORT", list.Values.ToList());

        // 17 templates when no filter is given; the meta dictionaries map the template's category
        // and age group codes to display labels.
        Assert.Equal((17, "Mieszkanie", "25-39"), ((await templates.ListAsync(null, null)).Count, templates.GetMeta().Categories[template.Category], templates.GetMeta().AgeGroups[template.AgeGroup]));
        Assert.Equal(["Konto oszczędnościowe"], options.Accounts.Select(option => option.Name));
        var row = list["Wkład własny na mieszkanie"];
        Assert.Equal((1000m, 10m, 9000m, 2, "HIGH"), (row.CurrentAmount, row.ProgressPct, row.Remaining, row.MovementsCount, row.Priority));
        Assert.Equal(("Konto oszczędnościowe", "PLN", 400m), (row.SourceLabel, row.Currency, row.RealizedExpenses));
        Assert.Equal(("Notariusz", 400m), (row.RealizedExpensesBreakdown!.Single().Items.Single().Label, row.RealizedExpensesBreakdown!.Single().TotalInPlanCurrency));
        // The deleted movement no longer counts toward the amount or the count.
        Assert.Equal((0m, 0), (list["Wakacje"].CurrentAmount, list["Wakacje"].MovementsCount));
        // OUT movements come back with a negative amount, so ordering by amount puts the 1,500 IN
        // first.
        Assert.Equal([(1500m, "premia"), (-500m, "")], detail.Movements.OrderByDescending(movement => movement.Amount).Select(movement => (movement.Amount, movement.Note ?? "")));
        Assert.Equal(("Konto oszczędnościowe", true), (detail.Sources.Single().Label, detail.Sources.Single().IsPrimary));
        // Remaining 9,000 + 2,000 = 11,000, and average progress is (10 + 0) / 2 = 5.
        Assert.Equal((2, 2, 11000m, 5m, "PLN"), (overview.Summary.GoalsCount, overview.Summary.ActiveCount, overview.Summary.RemainingTotal, overview.Summary.AvgProgressPct, overview.Summary.Currency));
        // The overdue goal yields a danger-level suggestion whose call to action points at that
        // goal.
        Assert.Contains(suggestions, suggestion => suggestion is { Level: "danger", Title: "Cel po terminie" } && suggestion.Cta.GoalId == late.Id);

        await goals.DeleteAsync("SHORT", late.Id);
        Assert.Equal(["Wkład własny na mieszkanie"], (await goals.ListAsync("SHORT")).Select(item => item.Name));
        // A different horizon code lists none of these goals.
        Assert.Empty(await goals.ListAsync("STRATEGIC"));
    }

    [Fact]
    public async Task Dedicated_goals_share_their_source_by_allocation_mode_and_report_coverage_once_achieved()
    {
        // Three dedicated goals draw on one account holding 1,000, two in AUTO mode and one in
        // FIXED mode with 250.
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        var account = app.Account("Lokata", 1000m);
        // Local helper that saves a dedicated goal fed only by the shared account and returns its
        // id.
        async Task<int> DedicatedAsync(string name, decimal target, string mode = "AUTO", decimal? fixedAmount = null) =>
            (await goals.SaveAsync(Draft(name, target, Today.AddYears(1), [new GoalSourceDraft("ACCOUNT", account, true, mode, fixedAmount)]) with { IsDedicated = true }))!.Id;
        await DedicatedAsync("Auto", 800m);
        var small = await DedicatedAsync("Mały", 300m);
        await DedicatedAsync("Stała kwota", 500m, "FIXED", 250m);

        // Snapshot taken before any goal is marked achieved.
        var shared = (await goals.ListAsync("SHORT")).ToDictionary(item => item.Name, item => (item.CurrentAmount, item.ProgressPct));
        var ready = app.Get<IGoalSuggestionService>().Build("SHORT", await goals.ListAsync("SHORT"));
        // Taken after the ready suggestion was built, so the goal is still active in that list.
        await goals.MarkAchievedAsync("SHORT", small);
        var covered = (await goals.ListAsync("SHORT")).Single(item => item.Id == small);
        // A 900 expense from the account leaves 100 of its 1,000.
        app.Transaction("EXPENSE", 900m, Today.ToString("yyyy-MM-dd"), "Remont", ("financial_account_id", account));
        var uncovered = await goals.ListAsync("SHORT");

        // The three shares add up to the 1,000 balance: 500 of 800 is 62.5%, 300 of 300 is 100%,
        // and the fixed goal gets 200 of 500, which is 40%, not its 250.
        Assert.Equal((500m, 62.5m), shared["Auto"]);
        Assert.Equal((300m, 100m), shared["Mały"]);
        Assert.Equal((200m, 40m), shared["Stała kwota"]);
        // A fully funded goal gets a suggestion with the mark_achieved action.
        Assert.Contains(ready, suggestion => suggestion.Cta is { Action: "mark_achieved" } cta && cta.GoalId == small);
        // Marked achieved, the goal keeps its 300 and is reported as covered while the account
        // still holds 1,000.
        Assert.Equal(("ACHIEVED", 300m, true, 0m), (covered.Status, covered.CurrentAmount, covered.CoverageOk, covered.CoverageShortfall));
        // With 100 left on the account the achieved goal is short by 300 - 100 = 200.
        Assert.Equal((false, 200m), (uncovered.Single(item => item.Id == small).CoverageOk, uncovered.Single(item => item.Id == small).CoverageShortfall));
        Assert.Contains(app.Get<IGoalSuggestionService>().Build("SHORT", uncovered), suggestion => suggestion.Title == "Brak pokrycia środków");
        // Adding a movement to this achieved dedicated goal is refused on the amount field.
        Assert.Equal("amount", (await Assert.ThrowsAsync<GoalValidationException>(() => goals.AddMovementAsync("SHORT", small, new GoalMovementDraft("IN", Today, 10m, "")))).Field);
    }

    [Fact]
    public async Task A_dedicated_goal_fed_by_two_accounts_takes_the_second_one_up_to_the_target()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        var savings = app.Account("Lokata", 800m);
        var reserve = app.Account("Konto oszczędnościowe", 800m);
        // Two accounts of 800 each, the first marked primary, feed one dedicated goal of 1,000.
        await goals.SaveAsync(Draft("Samochód", 1000m, Today.AddYears(1), [new GoalSourceDraft("ACCOUNT", savings, true), new GoalSourceDraft("ACCOUNT", reserve, false)]) with { IsDedicated = true });

        var goal = Assert.Single(await goals.ListAsync("SHORT"));

        // 800 from the primary plus 200 from the second reaches the 1,000 target, not the 1,600
        // both hold.
        Assert.Equal((1000m, 100m), (goal.CurrentAmount, goal.ProgressPct));
    }

    [Fact]
    public async Task The_budget_plan_spreads_the_missing_amount_over_the_months_and_counts_the_category_as_progress()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        var plans = app.Get<IGoalBudgetPlanService>();
        // A zero balance, so progress comes only from the category expenses.
        var account = app.Account("Konto", 0m);
        // A subcategory under a parent created inline; the plan is tied to the subcategory.
        var holidays = app.Category("Wyjazdy", parentId: app.Category("Podróże"));
        var goal = (await goals.SaveAsync(Draft("Wakacje", 1200m, Today.AddMonths(5), [new GoalSourceDraft("ACCOUNT", account, true)])))!;
        // A second goal due in two months that will ask for the same category.
        var other = (await goals.SaveAsync(Draft("Ferie", 600m, Today.AddMonths(2), [new GoalSourceDraft("ACCOUNT", account, true)])))!;

        // Payment day 15 is requested; the return value is the number of months created.
        var created = await plans.CreatePlanAsync("SHORT", goal.Id, new GoalBudgetPlanCreateDraft(holidays, null, 15, "PLN", false, ""));
        var plan = await plans.ListForGoalAsync("SHORT", goal.Id);
        // Setting one month by hand switches every item of this plan from SYSTEM to MANUAL, as
        // checked below.
        await plans.UpdateItemAsync("SHORT", goal.Id, plan.Items[0].Id, 300m);
        // The same category cannot be planned for another goal whose months overlap, and the
        // exception lists the clashing goal and months.
        var conflict = await Assert.ThrowsAsync<GoalBudgetPlanConflictException>(() => plans.CreatePlanAsync("SHORT", other.Id, new GoalBudgetPlanCreateDraft(holidays, null, null, "PLN", false, "")));
        // January of the year the goal is due counts toward progress.
        app.Transaction("EXPENSE", 250m, $"{Today.AddMonths(5).Year}-01-15", "Biuro podróży", ("category_id", holidays));
        // The same month one year earlier does not count.
        app.Transaction("EXPENSE", 999m, $"{Today.AddMonths(5).Year - 1}-01-15", "Poza rokiem terminu", ("category_id", holidays));
        var progressed = (await goals.GetAsync("SHORT", goal.Id))!;

        // Six months: the current one through the month five months ahead, both included.
        Assert.Equal(6, created);
        // 1,200 spread evenly over 6 months is 200 each.
        Assert.Equal(Enumerable.Repeat(200m, 6), plan.Items.Select(item => item.PlannedAmount));
        Assert.Equal((Today.Year, Today.Month, new DateOnly(Today.Year, Today.Month, 15), "SYSTEM"), (plan.Items[0].Year, plan.Items[0].Month, plan.Items[0].PaymentDate!.Value, plan.Items[0].PlanMode));
        Assert.Equal((false, "Wyjazdy"), (plan.Meta.IsContributionGoal, plan.Categories.Single().Name));
        // The edited month holds 300, so the stored budgets add up to 300 + 5 × 200 = 1,300 over 6
        // rows.
        Assert.Equal(("1300", "6"), (app.Scalar("SELECT SUM(amount) FROM pf_budgets"), app.Scalar("SELECT COUNT(*) FROM pf_budgets")));
        Assert.Equal(["MANUAL"], (await plans.ListForGoalAsync("SHORT", goal.Id)).Items.Select(item => item.PlanMode).Distinct());
        // The other goal spans the current month and the next two, so 3 months clash with the
        // first plan.
        Assert.Equal(("Wakacje", 3), (conflict.Conflicts.Single().GoalName, conflict.Conflicts.Single().Months.Count));
        // Only the 250 expense counts, so 1,200 - 250 leaves 950.
        Assert.Equal((250m, 950m), (progressed.CurrentAmount, progressed.Remaining));

        var ski = (await goals.SaveAsync(Draft("Narty", 1600m, Today.AddMonths(7), [new GoalSourceDraft("ACCOUNT", account, true)])))!;
        // The takeover note moves the first goal's existing months to this goal; only 2 new months
        // are created.
        var takenOver = await plans.CreatePlanAsync("SHORT", ski.Id, new GoalBudgetPlanCreateDraft(holidays, null, null, "PLN", false, "takeover"));

        Assert.Equal(2, takenOver);
        // The six carried months (300 then five of 200) hold 1,300, and the 300 still missing is
        // split as 200 and 100 over the two new months, giving 1,600.
        Assert.Equal([300m, 200m, 200m, 200m, 200m, 200m, 200m, 100m], (await plans.ListForGoalAsync("SHORT", ski.Id)).Items.Select(item => item.PlannedAmount));
        Assert.Empty((await plans.ListForGoalAsync("SHORT", goal.Id)).Items);
        // The taken-over rows are reused rather than duplicated: 8 rows adding up to the 1,600
        // target.
        Assert.Equal(("1600", "8"), (app.Scalar("SELECT SUM(amount) FROM pf_budgets"), app.Scalar("SELECT COUNT(*) FROM pf_budgets")));
    }

    [Fact]
    public async Task A_contribution_limit_plan_keeps_the_chosen_payment_day()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // Sets this year's contribution limit, matching the goal target of 28,260.
        await app.Get<IGlobalConfigService>().UpsertContributionLimitAsync(new ContributionLimitDto(Today.Year, 28_260m, 11_304m, 16_956m, null));
        var ike = await app.Get<IInvestService>().PortfolioAsync("IKE", "IKE");
        // A goal funded by the IKE portfolio and due at year end is treated as a contribution
        // goal.
        var goal = (await app.Get<IGoalService>().SaveAsync(Draft("Limit IKE", 28_260m, new DateOnly(Today.Year, 12, 31), [new GoalSourceDraft("PORTFOLIO", ike.Id, true)])))!;
        var plans = app.Get<IGoalBudgetPlanService>();

        await plans.CreatePlanAsync("SHORT", goal.Id, new GoalBudgetPlanCreateDraft(app.Category("Oszczędzanie"), null, 15, "PLN", false, ""));

        var plan = await plans.ListForGoalAsync("SHORT", goal.Id);
        Assert.True(plan.Meta.IsContributionGoal);
        // One item per month from the current one to December (13 - month of today), each paid on
        // day 15.
        Assert.Equal(Enumerable.Repeat(15, 13 - Today.Month), plan.Items.Select(item => item.PaymentDate!.Value.Day));
    }

    [Fact]
    public async Task A_suggestion_for_a_goal_in_euro_states_the_missing_amount_in_euro()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        // An EUR account makes the goal's currency EUR.
        var euro = app.Account("Konto EUR", 0m, "EUR");
        await goals.SaveAsync(Draft("Wyjazd", 500m, Today.AddDays(-1), [new GoalSourceDraft("ACCOUNT", euro, true)]));

        var suggestions = app.Get<IGoalSuggestionService>().Build("SHORT", await goals.ListAsync("SHORT"));

        // The missing amount is the whole 500 target, written with a decimal comma and the
        // account's currency.
        Assert.Equal("„Wyjazd” jest po terminie. Brakuje 500,00 EUR.", suggestions.Single(suggestion => suggestion.Title == "Cel po terminie").Text);
    }

    [Fact]
    public async Task Invalid_goal_drafts_are_refused()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var goals = app.Get<IGoalService>();
        var pln = app.Account("PLN", 0m);
        var eur = app.Account("EUR", 0m, "EUR");
        // A valid draft; each case below changes exactly one thing and expects the field named in
        // the refusal.
        var good = Draft("Rower", 3000m, null, [new GoalSourceDraft("ACCOUNT", pln, true)]);
        (GoalDraft Draft, string Field)[] cases =
        [
            (good with { Name = "R" }, "name"),
            (good with { GoalType = "LOTTERY" }, "goal_type"),
            (good with { TargetAmount = -1m }, "target_amount"),
            (good with { Priority = "URGENT" }, "priority"),
            (good with { Sources = [] }, "sources"),
            (good with { Sources = [new GoalSourceDraft("ACCOUNT", 999, true)] }, "sources"),
            (good with { Sources = [new GoalSourceDraft("ACCOUNT", pln, true), new GoalSourceDraft("ACCOUNT", eur, false)] }, "sources"),
        ];

        // The cases cover a one-character name, an unknown goal type, a negative target, an
        // unknown priority, no sources, an account id never created in this test, and sources in
        // two currencies.
        foreach (var (draft, field) in cases)
        {
            Assert.Equal(field, (await Assert.ThrowsAsync<GoalValidationException>(() => goals.SaveAsync(draft))).Field);
        }

        // None of the refused drafts were saved.
        Assert.Empty(await goals.ListAsync("SHORT"));
    }

    /// <summary>
    /// Positional draft with no id, horizon SHORT, type SAVINGS, priority MEDIUM, status ACTIVE and
    /// the dedicated flag off; tests change the rest with a with expression.
    /// </summary>
    private static GoalDraft Draft(string name, decimal target, DateOnly? due, IReadOnlyList<GoalSourceDraft> sources) =>
        new(null, "SHORT", name, "SAVINGS", target, due, "MEDIUM", "ACTIVE", false, null, sources);
}
