/*
 * Covers budgets and budget rules. The first test combines a manual food budget with monthly rent
 * and salary rules and checks them against actual spending in the month grid, the month report and
 * the year report. The theories show how a rule's frequency becomes a twelve-bit month mask, with
 * bit 0 as January. They also show how a rule amount is spread across its months, and a last test
 * copies January onto the other months.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class BudgetsTests
{
    [Fact]
    public async Task Month_budget_and_summary_combine_manual_entries_and_rules_against_spending()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 5000m);
        var rent = await app.CategoryAsync(CategoryKinds.Expense, "Czynsz");
        var food = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        await app.Get<IBudgetService>().SaveAsync(new BudgetDraft(null, 2026, 11, food, 800m, null, "PLN"));
        var rules = app.Get<IBudgetRuleService>();
        await rules.SaveAsync(Rule(rent, CategoryKinds.Expense, 2000m));
        await rules.SaveAsync(Rule(salary, CategoryKinds.Income, 6000m));
        await app.TransactionAsync("INCOME", 6000m, new(2026, 11, 1), bank, salary);
        await app.TransactionAsync("EXPENSE", 300m, new(2026, 11, 5), bank, food);
        await app.TransactionAsync("EXPENSE", 2000m, new(2026, 11, 10), bank, rent);

        var view = await app.Get<IBudgetService>().GetMonthViewAsync(2026, 11);
        var month = await app.Get<IFinanceSummaryService>().GetReportAsync("month", 2026, 11);
        var year = await app.Get<IFinanceSummaryService>().GetReportAsync("year", 2026, 11);

        var rows = view.Grid.ToDictionary(row => row.CategoryName, row => (row.Manual, row.FromRules, row.Planned, row.Actual, row.Remaining));
        // Food has 800 set by hand and nothing from rules, with 300 spent, leaving 500.
        Assert.Equal((800m, 0m, 800m, 300m, 500m), rows["Jedzenie"]);
        Assert.Equal((0m, 2000m, 2000m, 2000m, 0m), rows["Czynsz"]);
        // The totals hold 6,000 planned and received income, 800 + 2,000 = 2,800 planned expense
        // and 300 + 2,000 = 2,300 spent.
        Assert.Equal(new BudgetMonthTotals(6000m, 6000m, 2800m, 2300m), view.Totals);
        Assert.Equal((6000m, 2300m, 3700m), (month.Totals.Income, month.Totals.Expense, month.Totals.Net));
        // The balance starts at the 5,000 opening and is now 5,000 + 6,000 − 2,300 = 8,700.
        Assert.Equal((6000m, 2800m, 5000m, 8700m), (month.Plan.Income, month.Plan.Expense, month.Cashflow.AccountsBalanceStart, month.Cashflow.AccountsBalanceNow));
        // Category names carry an expense prefix, and rent is listed before food.
        Assert.Equal([("Wydatki — Czynsz", 2000m, 2000m), ("Wydatki — Jedzenie", 800m, 300m)], month.CategoryExecution.Select(row => (row.CategoryName, row.Planned, row.Actual)));
        // Income is 6,000 × 12 = 72,000. Expense is 2,000 × 12 + 800 = 24,800, because the manual
        // food budget exists only in November.
        Assert.Equal((72000m, 24800m), (year.Plan.Income, year.Plan.Expense));
    }

    /// <summary>
    /// QUARTERLY from month 2 sets bits 1, 4, 7 and 10, so November (bit 10) gets 1,200. YEARLY
    /// from month 3 sets only March. A CUSTOM mask is kept as given. A rule starting in 2027
    /// projects nothing for 2026.
    /// </summary>
    [Theory]
    [InlineData("MONTHLY", null, null, null, 0xFFF, 1200)]
    [InlineData("QUARTERLY", 2, null, null, 0b010010010010, 1200)]
    [InlineData("YEARLY", 3, null, null, 0b100, 0)]
    [InlineData("CUSTOM", null, 0b010000000001, null, 0b010000000001, 1200)]
    [InlineData("MONTHLY", null, null, 2027, 0xFFF, 0)]
    public async Task A_rule_expands_to_the_months_of_its_frequency(string frequency, int? startMonth, int? mask, int? startYear, int expectedMask, int novemberAmount)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var category = await app.CategoryAsync(CategoryKinds.Expense, "Ubezpieczenie");
        var rules = app.Get<IBudgetRuleService>();

        // The with-expression swaps only the frequency fields on the standard monthly FULL rule.
        var saved = await rules.SaveAsync(Rule(category, CategoryKinds.Expense, 1200m) with
        {
            Frequency = frequency, StartMonth = startMonth, MonthsMask = mask, StartYear = startYear,
        });
        // The projection is keyed by category id, so a category without an amount reads as 0.
        var november = await rules.ProjectedForMonthAsync(2026, 11);

        Assert.Equal(expectedMask, saved.MonthsMask);
        Assert.Equal(novemberAmount, november.GetValueOrDefault(category));
    }

    /// <summary>
    /// Mask 0b101 covers January and March. FULL puts all 1,200 in March and nothing in February.
    /// EQUAL splits it over the two months as 600 each. SPREAD12 gives 1,200 / 12 = 100 even for
    /// July, a month outside its mask.
    /// </summary>
    [Theory]
    [InlineData(0b000000000101, "FULL", 3, 1200)]
    [InlineData(0b000000000101, "FULL", 2, 0)]
    [InlineData(0b000000000101, "EQUAL", 3, 600)]
    [InlineData(0b000000000001, "SPREAD12", 7, 100)]
    public async Task A_rule_month_value_follows_the_distribution(int mask, string distribution, int month, int expected)
    {
        // No bootstrap or sign-in is needed, because RuleMonthValue is a synchronous calculation.
        await using var app = await TestApp.CreateAsync(bootstrap: false);

        Assert.Equal(expected, app.Get<IBudgetRuleService>().RuleMonthValue(mask, distribution, 1200m, month));
    }

    [Fact]
    public async Task January_is_copied_to_the_other_months()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var food = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        var budgets = app.Get<IBudgetService>();
        await budgets.SaveAsync(new BudgetDraft(null, 2026, 1, food, 900m, null, "PLN"));
        await budgets.SaveAsync(new BudgetDraft(null, 2026, 6, food, 100m, null, "PLN"));

        // All eleven later months are copied, and June's 100 is replaced by January's 900.
        var copied = await budgets.CopyJanuaryToRestAsync(2026);

        Assert.Equal(11, copied);
        Assert.Equal(900m, (await budgets.GetMonthViewAsync(2026, 6)).Grid.Single().Manual);
    }

    private static BudgetRuleDraft Rule(int categoryId, string kind, decimal amount) =>
        new(null, categoryId, kind, amount, "PLN", "MONTHLY", null, null, "FULL", 10, null, null, null, true);
}
