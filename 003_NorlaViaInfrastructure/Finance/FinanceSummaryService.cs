/*
 * Builds the summary report for one month or one calendar year. GetReportAsync checks that an
 * account is selected, normalizes the scope and period, then opens one database context that every
 * helper query shares. Balances, transaction flows and per-category expense actuals are each
 * converted to the base currency through fxConverter, and any fallback rate marks the whole report
 * as approximate. Planned amounts come from manual budget rows plus budget rules, taken for one
 * month or summed over twelve, and are compared with actuals to give variances and projected
 * balances.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// Składa dane ekranu "Podsumowanie": salda, przepływy, plan budżetu i wykonanie kategorii.
/// Tryb "year" sumuje ręczne budżety i reguły budżetowe za wszystkie 12 miesięcy roku,
/// tryb "month" korzysta z budżetu wybranego miesiąca.
/// </summary>
public sealed class FinanceSummaryService : IFinanceSummaryService
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IBudgetRuleService budgetRuleService;
    private readonly IAccountScope accountScope;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Supplies the base currency and converts keyed amount rows into per-key totals, reporting
    /// whether any fallback rate was used.
    /// </summary>
    private readonly TransactionFxConverter fxConverter;

    public FinanceSummaryService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IBudgetRuleService budgetRuleService,
        IAccountScope accountScope,
        TimeProvider timeProvider,
        TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.budgetRuleService = budgetRuleService;
        this.accountScope = accountScope;
        this.timeProvider = timeProvider;
        this.fxConverter = fxConverter;
    }

    public async Task<FinanceSummaryReport> GetReportAsync(
        string scope, int year, int month, CancellationToken cancellationToken = default)
    {
        // Runs before any query, so a request with no selected account fails with
        // InvalidOperationException and never touches the database.
        EnsureScope();
        // Only "year", in any letter case, selects the yearly scope; every other value, including
        // null, becomes "month".
        scope = string.Equals(scope, "year", StringComparison.OrdinalIgnoreCase) ? "year" : "month";
        var now = timeProvider.GetLocalNow();
        // Out-of-range values fall back to the current local date, so month 0 or 13 becomes the
        // current month.
        if (year is < 2000 or > 2100)
            year = now.Year;
        if (month is < 1 or > 12)
            month = now.Month;

        // The range is half-open, from inclusive and to exclusive, and every date filter below
        // uses >= from and < to.
        var (from, to) = PeriodRange(scope, year, month);
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var baseCurrency = fxConverter.BaseCurrency();
        // Today's local date is the rate date for the current balance.
        var asOf = DateOnly.FromDateTime(now.DateTime);
        // The current balance passes no cutoff date and converts at today's rates; the opening
        // balance passes the period start as its cutoff and converts at rates for the day before
        // it.
        var (balance, usedFallbackEnd) = await AggregateBalanceAsync(context, null, asOf, baseCurrency, cancellationToken);
        var (openingBalance, usedFallbackStart) = await AggregateBalanceAsync(
            context, from, from.AddDays(-1), baseCurrency, cancellationToken);

        // Each row is keyed by its transaction type and converted at its own transaction date, so
        // flowSum holds one base-currency total per type.
        var flows = new List<FxAmountRow<string>>(await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.TransactionDate >= from
                          && txn.TransactionDate < to
                          && (txn.Type == "INCOME" || txn.Type == "EXPENSE" || txn.Type == "TRANSFER"))
            .Select(txn => new FxAmountRow<string>(txn.Type, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken));
        var flowSum = await fxConverter.SumAsync(flows, baseCurrency, cancellationToken);
        var totalIncome = flowSum["INCOME"];
        var totalExpense = flowSum["EXPENSE"];
        var totalTransfer = flowSum["TRANSFER"];

        var categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive)
            .Select(category => new CategorySeed(
                category.Id, category.ParentId, category.Name, category.Kind))
            .ToListAsync(cancellationToken);

        // Both paths return only categories whose planned amount is non-zero, rounded to two
        // decimals.
        var plannedByCategory = scope == "year"
            ? await YearPlannedByCategoryAsync(context, year, cancellationToken)
            : await MonthPlannedByCategoryAsync(context, year, month, cancellationToken);

        // Kinds must match exactly, ignoring case, and only active categories count, so a plan for
        // an inactive category adds to neither total.
        var plannedIncome = SumByKind(plannedByCategory, categories, "INCOME");
        var plannedExpense = SumByKind(plannedByCategory, categories, "EXPENSE");
        // Variances are planned minus actual: planned income 5000 with actual 4000 gives 1000, and
        // planned expense 3000 with actual 2500 gives 500, so resultVariance is 1000 - 500 = 500.
        var incomeVariance = plannedIncome - totalIncome;
        var expenseVariance = plannedExpense - totalExpense;
        var resultVariance = incomeVariance - expenseVariance;
        var (executions, usedFallbackExecution) = await CategoryExecutionAsync(
            context, categories, plannedByCategory, from, to, baseCurrency, cancellationToken);

        // With a balance of 10000 and the variances above, the projected balance is 10000 + 500 =
        // 10500 and the expense-only projection is 10000 - 500 = 9500.
        return new FinanceSummaryReport(
            scope,
            year,
            month,
            from,
            to,
            new FinanceSummaryTotals(totalIncome, totalExpense, totalIncome - totalExpense, totalTransfer),
            new FinanceSummaryPlan(
                plannedIncome,
                plannedExpense,
                plannedIncome - plannedExpense,
                incomeVariance,
                expenseVariance,
                resultVariance),
            new FinanceSummaryCashflow(
                balance,
                openingBalance,
                balance + resultVariance,
                balance - expenseVariance),
            executions,
            baseCurrency,
            FxApproximate: usedFallbackStart || usedFallbackEnd || usedFallbackExecution || flowSum.UsedFallbackRate);
    }

    private async Task<(decimal Balance, bool UsedFallbackRate)> AggregateBalanceAsync(
        BranotoDbContext context,
        DateOnly? beforeDate,
        DateOnly asOf,
        string baseCurrency,
        CancellationToken cancellationToken)
    {
        // Each balance row is converted at the asOf date and placed under the single key 0, so the
        // bundle total is the sum over all accounts.
        var balances = await AccountBalanceAggregate.ListAsync(context, beforeDate, null, null, cancellationToken);
        var amounts = balances
            .Select(row => new FxAmountRow<int>(0, row.Currency, asOf, row.Balance))
            .ToList();
        var bundle = await fxConverter.SumAsync(amounts, baseCurrency, cancellationToken);
        return (bundle.Total, bundle.UsedFallbackRate);
    }

    private async Task<IReadOnlyDictionary<int, decimal>> MonthPlannedByCategoryAsync(
        BranotoDbContext context, int year, int month, CancellationToken cancellationToken)
    {
        var manuals = await MonthManualPlannedByCategoryAsync(context, year, month, cancellationToken);
        var projected = await budgetRuleService.ProjectedForMonthAsync(year, month, cancellationToken);
        var results = new Dictionary<int, decimal>();
        // The union of keys keeps categories that appear in only one source, and the sum is
        // rounded once per category: 100.004 + 0.001 gives 100.01.
        foreach (var categoryId in manuals.Keys.Concat(projected.Keys).Distinct())
        {
            var value = Round2(
                manuals.GetValueOrDefault(categoryId)
                + projected.GetValueOrDefault(categoryId));
            // Zero totals are left out, so callers read a missing key as zero through
            // GetValueOrDefault.
            if (value != decimal.Zero)
                results[categoryId] = value;
        }

        return results;
    }

    private static async Task<IReadOnlyDictionary<int, decimal>> MonthManualPlannedByCategoryAsync(
        BranotoDbContext context, int year, int month, CancellationToken cancellationToken)
    {
        // Grouping and summing run in the database, so several manual rows for one category and
        // month add up to one amount.
        var rows = await context.Budgets
            .AsNoTracking()
            .Where(budget => budget.Year == year && budget.Month == month)
            .GroupBy(budget => budget.CategoryId)
            .Select(group => new { CategoryId = group.Key, Amount = group.Sum(budget => budget.Amount) })
            .ToListAsync(cancellationToken);
        return rows.ToDictionary(row => row.CategoryId, row => row.Amount);
    }

    /// <summary>
    /// Sums manual budget entries and budget-rule values for all 12 months of the year, per category.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, decimal>> YearPlannedByCategoryAsync(
        BranotoDbContext context, int year, CancellationToken cancellationToken)
    {
        var manualRows = await context.Budgets
            .AsNoTracking()
            .Where(budget => budget.Year == year)
            .Select(budget => new { budget.CategoryId, budget.Month, budget.Amount })
            .ToListAsync(cancellationToken);

        // One evaluation of the all-rules list serves all 12 months below.
        var rules = await budgetRuleService.ListAsync(true, cancellationToken);
        var rulesYear = new Dictionary<(int CategoryId, int Month), decimal>();
        var rulesCategories = new HashSet<int>();
        foreach (var rule in rules)
        {
            // A missing or zero StartYear or EndYear leaves that side of the rule's year range
            // open.
            if (rule.StartYear is > 0 && year < rule.StartYear.Value)
                continue;
            if (rule.EndYear is > 0 && year > rule.EndYear.Value)
                continue;
            // The category is recorded even when every month of the rule turns out zero; such
            // categories then sum to zero and are dropped below.
            rulesCategories.Add(rule.CategoryId);
            for (var month = 1; month <= 12; month++)
            {
                var value = budgetRuleService.RuleMonthValue(
                    rule.MonthsMask, rule.Distribution, rule.Amount, month);
                if (value == decimal.Zero)
                    continue;
                var key = (rule.CategoryId, month);
                // Several rules on the same category and month add up under one key.
                rulesYear[key] = rulesYear.GetValueOrDefault(key) + value;
            }
        }

        var categoryIds = manualRows.Select(row => row.CategoryId)
            .Concat(rulesCategories)
            .Distinct();
        var results = new Dictionary<int, decimal>();
        foreach (var categoryId in categoryIds)
        {
            var annual = 0m;
            // Manual and rule amounts are added month by month without rounding, and the annual
            // total is rounded only once at the end.
            for (var m = 1; m <= 12; m++)
            {
                var monthly = manualRows
                    .Where(row => row.CategoryId == categoryId && row.Month == m)
                    .Sum(row => row.Amount);
                annual += monthly + rulesYear.GetValueOrDefault((categoryId, m));
            }

            if (annual != decimal.Zero)
                results[categoryId] = Round2(annual);
        }

        return results;
    }

    private async Task<(IReadOnlyList<FinanceSummaryCategoryExecution> Executions, bool UsedFallbackRate)>
        CategoryExecutionAsync(
            BranotoDbContext context,
            IReadOnlyList<CategorySeed> categories,
            IReadOnlyDictionary<int, decimal> plannedByCategory,
            DateOnly from,
            DateOnly to,
            string baseCurrency,
            CancellationToken cancellationToken)
    {
        // Only expense transactions with a category count, each converted at its own date and
        // totalled per category id, so a parent's actual never includes its children's.
        var actualRows = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.Type == "EXPENSE"
                          && txn.CategoryId != null
                          && txn.TransactionDate >= from
                          && txn.TransactionDate < to)
            .Select(txn => new FxAmountRow<int>(txn.CategoryId!.Value, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);
        var actualSum = await fxConverter.SumAsync(actualRows, baseCurrency, cancellationToken);
        var actualMap = actualSum.Totals;

        var byId = categories.ToDictionary(category => category.Id);
        // Only expense-kind categories whose planned or actual amount is non-zero reach the final
        // list, sorted by display name ignoring case.
        var executions = categories
            .Where(category => IsExpenseKind(category.Kind))
            .Where(category =>
                category.ParentId != null
                || plannedByCategory.GetValueOrDefault(category.Id) != decimal.Zero
                || actualMap.GetValueOrDefault(category.Id) != decimal.Zero)
            .Select(category =>
            {
                var planned = plannedByCategory.GetValueOrDefault(category.Id);
                var actual = actualMap.GetValueOrDefault(category.Id);
                return new FinanceSummaryCategoryExecution(
                    category.Id,
                    DisplayName(category, byId),
                    planned,
                    actual,
                    planned - actual);
            })
            .Where(row => row.Planned != decimal.Zero || row.Actual != decimal.Zero)
            .OrderBy(row => row.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (executions, actualSum.UsedFallbackRate);
    }

    private static string DisplayName(CategorySeed category, IReadOnlyDictionary<int, CategorySeed> byId)
    {
        // Plain hyphens with spaces become em dashes in both names, so "Dom - Czynsz" and "Czynsz"
        // under parent "Dom" both end up as "Dom — Czynsz".
        var name = category.Name.Replace(" - ", " — ", StringComparison.Ordinal);
        // A parent that is inactive, and so missing from byId, leaves the name without a prefix,
        // and only one level of parent is ever added.
        if (category.ParentId is not null
            && byId.TryGetValue(category.ParentId.Value, out var parent))
        {
            var parentName = parent.Name.Replace(" - ", " — ", StringComparison.Ordinal);
            if (!name.StartsWith(parentName, StringComparison.OrdinalIgnoreCase))
                return $"{parentName} — {name}";
        }

        return name;
    }

    /// <summary>
    /// Substring matching, ignoring case, so any kind containing EXPENSE or WYDATEK counts as an
    /// expense.
    /// </summary>
    private static bool IsExpenseKind(string kind)
        => kind.Contains("EXPENSE", StringComparison.OrdinalIgnoreCase)
           || kind.Contains("WYDATEK", StringComparison.OrdinalIgnoreCase);

    private static decimal SumByKind(
        IReadOnlyDictionary<int, decimal> plannedByCategory,
        IReadOnlyList<CategorySeed> categories,
        string kind)
    {
        var ids = categories
            .Where(category => string.Equals(category.Kind, kind, StringComparison.OrdinalIgnoreCase))
            .Select(category => category.Id)
            .ToHashSet();
        return plannedByCategory
            .Where(pair => ids.Contains(pair.Key))
            .Sum(pair => pair.Value);
    }

    private static (DateOnly From, DateOnly To) PeriodRange(string scope, int year, int month)
    {
        // For example, year 2024 gives 2024-01-01 to 2025-01-01, and month 12 gives 2024-12-01 to
        // 2025-01-01.
        if (scope == "year")
            return (new DateOnly(year, 1, 1), new DateOnly(year + 1, 1, 1));
        month = Math.Max(1, Math.Min(12, month));
        var start = new DateOnly(year, month, 1);
        return (start, start.AddMonths(1));
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round2(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private void EnsureScope()
    {
        if (accountScope.CurrentAccountId is null)
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
    }

    /// <summary>
    /// A lightweight projection of an active category, used for kind lookups, expense filtering and
    /// building display names.
    /// </summary>
    private sealed record CategorySeed(int Id, int? ParentId, string Name, string Kind);
}
