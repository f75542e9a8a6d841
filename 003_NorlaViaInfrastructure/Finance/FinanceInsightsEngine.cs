/*
 * Computes finance insights for the currently selected account: a balance in the base currency, a
 * weighted health score, spending alerts and a short what-if balance projection. Every public
 * method first checks that an account scope is set. Each then reads data through a database
 * context created for that call and converts amounts to the base currency with the shared
 * converter, using each row's currency and date. HealthScoreAsync and WhatIfSimulateAsync both
 * start from BalanceNowAsync and from the three-month median of non-loan expenses. All dates come
 * from the injected clock's local "today".
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Finance;

public sealed class FinanceInsightsEngine : IFinanceInsightsEngine
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IAccountScope accountScope;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Shared converter that turns each currency-and-date row into the base currency and sums the
    /// rows, both in total and per row key.
    /// </summary>
    private readonly TransactionFxConverter fxConverter;

    public FinanceInsightsEngine(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        TimeProvider timeProvider,
        TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.accountScope = accountScope;
        this.timeProvider = timeProvider;
        this.fxConverter = fxConverter;
    }

    public async Task<decimal> BalanceNowAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();

        // The context is disposed when the method returns, so HealthScoreAsync and
        // WhatIfSimulateAsync, which call this first, open their own contexts afterwards.
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var accounts = await AccountBalanceAggregate.ListAsync(context, null, null, null, cancellationToken);
        // Every account balance is converted at today's rate. All rows carry key 0 because only
        // the overall total is used.
        var rows = accounts.Select(row => new FxAmountRow<int>(
            0,
            row.Currency,
            today,
            row.Balance)).ToList();
        var sum = await fxConverter.SumToBaseAsync(rows, cancellationToken);
        return sum.Total;
    }

    public async Task<HealthScoreResult> HealthScoreAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();

        // All windows end before tomorrow, so transactions dated today are included.
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var from90 = today.AddDays(-90);
        var tomorrow = today.AddDays(1);

        var balance = await BalanceNowAsync(cancellationToken);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Expenses linked to a loan are left out; see MedianMonthlyExpenseAsync.
        var avgMonthlyExp = await MedianMonthlyExpenseAsync(context, today, from90, tomorrow, cancellationToken);

        // With no measurable expenses, runway is fixed at 24 months. Example: a balance of 6000
        // and a median of 2000 give 3 months, so the runway score is 25.
        var runwayMo = avgMonthlyExp > 0.01m ? balance / avgMonthlyExp : 24m;
        var runwayScore = Clamp(runwayMo / 12m * 100m, 0, 100);

        var totalIncome = await SumToBaseAsync(
            context.FinancialTransactions
                .Where(txn => txn.Type == "INCOME" && txn.TransactionDate >= from90 && txn.TransactionDate < tomorrow),
            cancellationToken);

        // Turns the 90-day income into a monthly average.
        totalIncome /= 3m;
        var debtIncomeRatio = totalIncome > 0.01m ? Math.Min(1, 0m / totalIncome) : 0m;
        var debtScore = Math.Max(0, 100m - debtIncomeRatio * 150m);

        // Unlike runway, this score is not floored at zero, so a negative balance gives a negative
        // emergency score. Example: 3 months gives 50.
        var emergencyScore = Math.Min(100, runwayMo / 6m * 100m);

        // For a non-negative balance the score is 50 plus up to 50 from runway, for example 3
        // months gives 74. For a negative balance it drops by 1 per 100 below zero, for example
        // -2000 gives 30, and stops at 0.
        var liquidityScore = balance >= 0
            ? Math.Min(100, 50m + Math.Min(50, runwayMo * 8))
            : Math.Max(0, 50m + balance / 100m);

        // Scores are rounded to one decimal place before weighting and before the recommendation
        // filter. The weights add up to 1.00, and stability is a constant 70.
        var factors = new List<(string Key, decimal Score, decimal Weight, string RecKey)>
        {
            ("runway", Round1(runwayScore), 0.25m, runwayMo < 3 ? "rec_increase_reserve" : string.Empty),
            ("debt_income", Round1(debtScore), 0.20m, debtIncomeRatio > 0.4m ? "rec_debt_consolidation" : string.Empty),
            ("emergency", Round1(emergencyScore), 0.20m, string.Empty),
            ("liquidity", Round1(Math.Min(100, liquidityScore)), 0.15m, balance < 0 ? "rec_negative_balance" : string.Empty),
            ("stability", 70m, 0.20m, string.Empty),
        };

        var weighted = factors.Sum(f => f.Score * f.Weight);
        var weightSum = factors.Sum(f => f.Weight);
        // Because the weights sum to 1, this is the plain weighted average. The fallback of 50
        // applies only if every weight were zero.
        var score = weightSum > 0 ? Math.Round(weighted / weightSum, 1, MidpointRounding.AwayFromZero) : 50m;

        // The three lowest factors are chosen before filtering. A factor ranked fourth or lower
        // never produces a recommendation, even if it scores under 65.
        var recommendations = factors
            .OrderBy(f => f.Score)
            .Take(3)
            .Where(f => f.Score < 65 && f.RecKey.Length > 0)
            .Select(f => f.RecKey)
            .Distinct()
            .ToList();

        if (recommendations.Count == 0)
        {
            recommendations.Add("rec_maintain_regular");
        }

        // Bands: 70 and above, 40 up to 70, and below 40.
        var band = score >= 70 ? "Dobra" : score >= 40 ? "Średnia" : "Słaba";
        return new HealthScoreResult(
            score,
            recommendations,
            Math.Round(balance, 2, MidpointRounding.AwayFromZero),
            Math.Round(avgMonthlyExp, 2, MidpointRounding.AwayFromZero),
            Math.Round(runwayMo, 2, MidpointRounding.AwayFromZero),
            band);
    }

    public async Task<IReadOnlyList<SmartAlertItem>> SmartAlertsAsync(
        FinanceAlertSettingsDto thresholds,
        CancellationToken cancellationToken = default)
    {
        EnsureScope();

        var now = timeProvider.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        var from30 = today.AddDays(-30);
        var from90 = today.AddDays(-90);
        var tomorrow = today.AddDays(1);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // Keeps the month-to-date divisor at least 1 for the projection below.
        var dayOfMonth = Math.Max(1, today.Day);
        var daysInMonth = DateTime.DaysInMonth(today.Year, today.Month);

        var alerts = new List<SmartAlertItem>();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // One query loads 90 days of categorized expenses. Both the 90-day sums and the
        // month-to-date sums are taken from this same in-memory list.
        var expenses = await context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE"
                          && txn.CategoryId != null
                          && txn.TransactionDate >= from90
                          && txn.TransactionDate < tomorrow)
            .Select(txn => new FxAmountRow<int>(txn.CategoryId!.Value, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);

        // Despite its name, this holds 90-day sums. Its Totals are grouped by the row key, which
        // here is the category id.
        var totalMtd = await fxConverter.SumToBaseAsync(expenses, cancellationToken);
        var mtd = await fxConverter.SumToBaseAsync(
            expenses.Where(txn => txn.Date >= monthStart).ToList(),
            cancellationToken);

        // Only categories with spending in the last 90 days can raise a spike alert.
        var categoryRows = totalMtd.Totals
            .Select(pair => new { CategoryId = pair.Key, Mtd = mtd[pair.Key], Sum90 = pair.Value })
            .ToList();

        // Names are cached here so the large-expense loop below can reuse them without extra
        // queries.
        var categoryNames = await context.FinancialCategories
            .Where(category => categoryRows.Select(row => row.CategoryId).Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        foreach (var row in categoryRows)
        {
            // One third of the 90-day sum, which is a monthly average, compared against a
            // full-month projection of this month's spending.
            var averageDaily = row.Sum90 / 3m;
            var projected = row.Mtd / dayOfMonth * daysInMonth;
            // Example: a 90-day sum of 3000 gives an average of 1000. Spending 500 by day 10 of a
            // 30-day month projects to 1500, which is above 1230, so an alert is raised.
            if (averageDaily <= 80 || projected <= averageDaily * 1.23m)
            {
                continue;
            }

            // Percentage above the average. In the example, (1500 / 1000 - 1) * 100 = 50.
            var over = (int)Math.Round((projected / Math.Max(averageDaily, 1m) - 1m) * 100m, MidpointRounding.AwayFromZero);
            var name = categoryNames.GetValueOrDefault(row.CategoryId, "Kategoria");
            alerts.Add(new SmartAlertItem(
                "warning",
                "category_spike",
                "alert_category_spike_title",
                "alert_category_spike_message",
                new object[] { name, over },
                "alert_category_spike_action"));
        }

        // A missing or non-positive threshold falls back to 800 in the base currency.
        var largeDefault = thresholds.LargeTxThreshold is { } largeThreshold && largeThreshold > 0
            ? largeThreshold
            : 800m;

        // Unlike the spike query, this one includes uncategorized expenses and loan-linked
        // expenses from the last 30 days.
        var recentLarge = await context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE"
                          && txn.TransactionDate >= from30
                          && txn.TransactionDate < tomorrow)
            .Select(txn => new
            {
                txn.Amount,
                txn.Currency,
                txn.TransactionDate,
                txn.CategoryId,
            })
            .ToListAsync(cancellationToken);

        var baseCcy = fxConverter.BaseCurrency();
        // Loads rates for every currency-and-date pair up front so each row below can be converted
        // without further lookups.
        var recentRates = await fxConverter.LoadAsync(recentLarge.Select(r => (r.Currency, r.TransactionDate)), baseCcy, cancellationToken);

        // Only the five largest converted amounts are considered. Any of these five below the
        // threshold is then skipped.
        var amounts = recentLarge
            .Select(txn => new
            {
                Amount = recentRates.Convert(txn.Amount, txn.Currency, baseCcy, txn.TransactionDate),
                txn.TransactionDate,
                txn.CategoryId,
            })
            .OrderByDescending(txn => txn.Amount)
            .Take(5)
            .ToList();

        foreach (var row in amounts)
        {
            if (row.Amount < largeDefault)
            {
                continue;
            }

            // The name comes from the cache first, then from a database lookup, then from the
            // literal fallback. A null category id finds no row, so it ends up with the fallback.
            var categoryName = row.CategoryId.HasValue && categoryNames.TryGetValue(
                row.CategoryId.Value,
                out var resolved)
                ? resolved
                : await context.FinancialCategories
                    .Where(category => category.Id == row.CategoryId)
                    .Select(category => category.Name)
                    .FirstOrDefaultAsync(cancellationToken)
                  ?? "Wydatek";

            alerts.Add(new SmartAlertItem(
                "info",
                "large_expense",
                "alert_large_expense_title",
                "alert_large_expense_message",
                new object[] { categoryName, Math.Round(row.Amount, 2, MidpointRounding.AwayFromZero), row.TransactionDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
                "alert_large_expense_action"));
        }

        return alerts;
    }

    /// <summary>
    /// Projects the balance over 1 to 3 months from the recent daily net flow, plus recurring
    /// monthly changes and one-off amounts applied in the first month.
    /// </summary>
    public async Task<WhatIfResult> WhatIfSimulateAsync(
        decimal incomeChange,
        decimal expenseChange,
        decimal oneIncome,
        decimal oneExpense,
        int horizonMonths = 1,
        CancellationToken cancellationToken = default)
    {
        EnsureScope();

        var now = timeProvider.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        var tomorrow = today.AddDays(1);
        var from90 = today.AddDays(-90);
        var from60 = today.AddDays(-60);
        // Days remaining after today. Example: April 20 gives 10.
        var daysLeftInMonth = Math.Max(0, DateTime.DaysInMonth(today.Year, today.Month) - today.Day);

        var balance = await BalanceNowAsync(cancellationToken);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Income is counted as positive and expense as negative, with loan-linked rows excluded,
        // so the sum is the net flow over the last 60 days.
        var expenses = await context.FinancialTransactions
            .Where(txn => txn.TransactionDate >= from60
                          && txn.TransactionDate < tomorrow
                          && (txn.LoanId == null || txn.LoanId == 0)
                          && (txn.Type == "INCOME" || txn.Type == "EXPENSE"))
            .Select(txn => new FxAmountRow<int>(0, txn.Currency, txn.TransactionDate,
                txn.Type == "INCOME" ? txn.Amount : -txn.Amount))
            .ToListAsync(cancellationToken);

        var totalSum = await fxConverter.SumToBaseAsync(expenses, cancellationToken);
        // Average net change per day.
        var baseline = totalSum.Total / 60m;

        var medianExpense = await MedianMonthlyExpenseAsync(context, today, from90, tomorrow, cancellationToken);
        var netChange = incomeChange - expenseChange;

        var paths = new Dictionary<int, decimal>();
        var months = new Dictionary<int, decimal>();
        // Out-of-range horizons are clamped to the range 1 to 3 rather than rejected.
        horizonMonths = Math.Clamp(horizonMonths, 1, 3);

        var linear = balance;
        var cursor = today;
        for (var index = 1; index <= horizonMonths; index++)
        {
            // Month 1 covers the rest of the current month and takes the one-off income and
            // expense. Later months add the baseline for a whole calendar month.
            if (index == 1)
            {
                linear += baseline * daysLeftInMonth + netChange + oneIncome - oneExpense;
            }
            else
            {
                // The cursor moves one calendar month per step from today's month. Example: from
                // April 20, step 2 covers May (31 days) and step 3 covers June (30 days).
                var monthStart = new DateOnly(cursor.Year, cursor.Month, 1);
                cursor = monthStart.AddMonths(1);
                var days = DateTime.DaysInMonth(cursor.Year, cursor.Month);
                linear += baseline * days + netChange;
            }

            paths[index] = Math.Round(linear, 2, MidpointRounding.AwayFromZero);
            // Months of cover at the median expense. With no measurable expenses this is 24 for a
            // non-negative balance and 0 otherwise.
            months[index] = medianExpense > 0.01m
                ? Math.Round(linear / medianExpense, 2, MidpointRounding.AwayFromZero)
                : linear >= 0 ? 24m : 0m;
        }

        return new WhatIfResult(
            Math.Round(balance, 2, MidpointRounding.AwayFromZero),
            paths,
            months,
            daysLeftInMonth,
            Math.Round(baseline, 4, MidpointRounding.AwayFromZero),
            Math.Round(medianExpense, 2, MidpointRounding.AwayFromZero),
            horizonMonths,
            paths.GetValueOrDefault(1),
            months.GetValueOrDefault(1));
    }

    private async Task<decimal> MedianMonthlyExpenseAsync(
        BranotoDbContext context,
        DateOnly today,
        DateOnly from90,
        DateOnly tomorrow,
        CancellationToken cancellationToken)
    {
        // Mediana wydatków z bieżącego i dwóch poprzednich miesięcy (bez rat kredytowych).
        var expByMonth = new List<decimal>(3);
        // Takes one calendar month at a time: two months back, one month back, then the current
        // month. Each window runs to the month's last day, so later-dated transactions in the
        // current month are also counted.
        for (var mo = 2; mo >= 0; mo--)
        {
            var d = today.AddMonths(-mo);
            var monthStart = new DateOnly(d.Year, d.Month, 1);
            var monthEndDate = new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            var e = await SumToBaseAsync(context.FinancialTransactions
                .Where(txn => txn.Type == "EXPENSE"
                              && txn.TransactionDate >= monthStart
                              && txn.TransactionDate <= monthEndDate
                              && (txn.LoanId == null || txn.LoanId == 0)), cancellationToken);
            expByMonth.Add(e);
        }

        expByMonth.Sort();
        // The middle of three sorted values. Example: 1500, 2400 and 1800 sort to 1500, 1800,
        // 2400, which gives 1800.
        var medianExpense = expByMonth[expByMonth.Count / 2];
        if (medianExpense > 0.01m)
        {
            return medianExpense;
        }

        // Fallback for a median near zero: one third of the rolling 90-day non-loan expense total,
        // ending today.
        var expensesNoLoan = context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE"
                          && txn.TransactionDate >= from90
                          && txn.TransactionDate < tomorrow
                          && (txn.LoanId == null || txn.LoanId == 0));
        var totalExp = await SumToBaseAsync(expensesNoLoan, cancellationToken);
        return totalExp / 3m;
    }

    /// <summary>
    /// Converts every transaction in the query at its own date's rate and returns only the overall
    /// total.
    /// </summary>
    private async Task<decimal> SumToBaseAsync(IQueryable<NorlaVia.Domain.Entities.FinancialTransaction> query, CancellationToken cancellationToken)
    {
        var rows = await query.Select(txn => new FxAmountRow<int>(0, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);
        var sum = await fxConverter.SumToBaseAsync(rows, cancellationToken);
        return sum.Total;
    }

    /// <summary>
    /// Called first by every public method, so no query runs without a selected account. Throws
    /// InvalidOperationException otherwise.
    /// </summary>
    private void EnsureScope()
    {
        if (accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Limits a value to the range from min to max.
    /// </summary>
    private static decimal Clamp(decimal value, decimal min, decimal max) => Math.Min(max, Math.Max(min, value));

    private static decimal Round1(decimal value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);
}
