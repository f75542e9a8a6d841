/*
 * Builds the finance analysis views for the selected account: a review that combines the health
 * score, current balance, 30-day totals, runway, monthly trends, top expense categories and a
 * merged alert list. Period and category sums come from transactions read through a fresh database
 * context per query, converted to the base currency by the FX converter and rounded to two
 * decimals away from zero. Threshold alerts from the alert service and smart alerts from the
 * insights engine are mapped into one list with Polish titles and messages. The review, alert and
 * trend entry points first check that an account is selected.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Finance;

public sealed class FinanceAnalysisService : IFinanceAnalysisService
{
    /// <summary>
    /// Each query method creates and disposes its own context from this factory, so calls never
    /// share a change tracker.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IFinanceInsightsEngine insights;
    private readonly IFinanceAlertService alerts;
    private readonly IAccountScope accountScope;
    private readonly TimeProvider timeProvider;
    private readonly TransactionFxConverter fxConverter;

    public FinanceAnalysisService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IFinanceInsightsEngine insights,
        IFinanceAlertService alerts,
        IAccountScope accountScope,
        TimeProvider timeProvider,
        TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.insights = insights;
        this.alerts = alerts;
        this.accountScope = accountScope;
        this.timeProvider = timeProvider;
        this.fxConverter = fxConverter;
    }

    /// <summary>
    /// The year and month drive only the category breakdown; status, runway and the 30-day figures
    /// are based on the current local date, and trends always cover six months.
    /// </summary>
    public async Task<FinanceAnalysisReview> SimplifiedReviewAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default)
    {
        EnsureScope();

        var health = await insights.HealthScoreAsync(cancellationToken);
        var balance = await insights.BalanceNowAsync(cancellationToken);

        // Bands by score, for example 70 gives calm, 55 gives tight and 39.9 gives hard.
        var statusKey = health.Score switch
        {
            >= 70m => "calm",
            >= 40m => "tight",
            _ => "hard",
        };

        var statusLabel = statusKey switch
        {
            "calm" => "Spokojny",
            "tight" => "Napięty",
            _ => "Trudny",
        };

        // Only the first recommendation is shown; an empty list uses "rec_maintain_regular",
        // which, like any unknown key, falls to the default advice text.
        var statusHint = RecommendationLabel(
            health.Recommendations.Count > 0 ? health.Recommendations[0] : "rec_maintain_regular");

        // Both ends are inclusive in PeriodTotalsAsync, so this window spans 31 calendar days.
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var from30 = today.AddDays(-30);
        var days30 = await PeriodTotalsAsync(from30, today, cancellationToken);

        var monthlyExpense = health.MedianMonthlyExpense;
        // Runway in months, for example balance 9000 and median expense 3000 give 3.00; a zero or
        // negative expense yields null instead of dividing by zero.
        decimal? runway = monthlyExpense > 0m
            ? Math.Round(balance / monthlyExpense, 2, MidpointRounding.AwayFromZero)
            : null;

        var trends = await TrendsAsync(6, cancellationToken);
        var expenseCategories = await CategoryBreakdownAsync(year, month, cancellationToken);
        var unified = await UnifiedAlertsAsync(cancellationToken);

        var situation = new AnalysisSituation(
            Math.Round(balance, 2, MidpointRounding.AwayFromZero),
            runway,
            statusKey,
            statusLabel,
            statusHint,
            days30.Net,
            days30.Income,
            days30.Expense);

        return new FinanceAnalysisReview(situation, trends, expenseCategories, year, month, unified, fxConverter.BaseCurrency());
    }

    public async Task<IReadOnlyList<UnifiedAlertItem>> UnifiedAlertsAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureScope();

        var outAlerts = new List<UnifiedAlertItem>();

        // Threshold alerts come first and smart alerts follow, each in the order its source
        // returns them; threshold alerts have no action text.
        foreach (var item in await alerts.ActiveAlertsAsync(cancellationToken))
        {
            outAlerts.Add(new UnifiedAlertItem(
                MapSeverity(item.Severity),
                string.IsNullOrWhiteSpace(item.Title) ? ThresholdAlertTitle(item.Code) : item.Title,
                item.Message,
                null));
        }

        // The user's alert settings are passed to the insights engine to shape which smart alerts
        // it raises.
        var settings = await alerts.GetSettingsAsync(cancellationToken);
        var currency = fxConverter.BaseCurrency();
        foreach (var smart in await insights.SmartAlertsAsync(settings, cancellationToken))
        {
            outAlerts.Add(new UnifiedAlertItem(
                MapSeverity(smart.Severity),
                SmartAlertTitle(smart.TitleKey),
                SmartAlertMessage(smart.MessageKey, smart.MessageParams, currency),
                SmartAlertAction(smart.ActionKey)));
        }

        return outAlerts;
    }

    /// <summary>
    /// Delegates straight to the insights engine with no scope check of its own; the horizon
    /// defaults to one month.
    /// </summary>
    public Task<WhatIfResult> WhatIfAsync(
        decimal incomeChange,
        decimal expenseChange,
        decimal oneIncome,
        decimal oneExpense,
        int horizonMonths = 1,
        CancellationToken cancellationToken = default)
    {
        return insights.WhatIfSimulateAsync(
            incomeChange,
            expenseChange,
            oneIncome,
            oneExpense,
            horizonMonths,
            cancellationToken);
    }

    public async Task<IReadOnlyList<AnalysisTrendPoint>> GetTrendsAsync(
        int months,
        CancellationToken cancellationToken = default)
    {
        EnsureScope();
        return await TrendsAsync(months, cancellationToken);
    }

    private async Task<IReadOnlyList<AnalysisTrendPoint>> TrendsAsync(int months, CancellationToken cancellationToken)
    {
        // Requests are clamped, so 1 becomes 3 and 36 becomes 24.
        months = Math.Clamp(months, 3, 24);
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var series = new List<AnalysisTrendPoint>(months);

        // Counts down so the oldest month is added first and the current month last.
        for (var i = months - 1; i >= 0; i--)
        {
            // Only the year and month of the anchor are used, so the day clamping of AddMonths has
            // no effect on the range.
            var anchor = today.AddMonths(-i);
            var y = anchor.Year;
            var m = anchor.Month;
            var from = new DateOnly(y, m, 1);
            // Last day of the month, kept inclusive because PeriodTotalsAsync compares with
            // less-or-equal.
            var to = from.AddMonths(1).AddDays(-1);
            var totals = await PeriodTotalsAsync(from, to, cancellationToken);
            // Label is zero-padded, so March gives a label ending in "-03".
            series.Add(new AnalysisTrendPoint($"{y:D4}-{m:D2}", totals.Income, totals.Expense, totals.Net));
        }

        return series;
    }

    private async Task<IReadOnlyList<AnalysisCategoryTotal>> CategoryBreakdownAsync(
        int year,
        int month,
        CancellationToken cancellationToken)
    {
        // Unlike PeriodTotalsAsync, the end here is the exclusive first day of the next month; a
        // month outside 1 to 12 makes the DateOnly constructor throw.
        var from = new DateOnly(year, month, 1);
        var to = from.AddMonths(1);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Expenses without a category are left out, so the breakdown can sum to less than the
        // month's expense total.
        var rows = await context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE"
                && txn.CategoryId != null
                && txn.TransactionDate >= from
                && txn.TransactionDate < to)
            .Select(txn => new FxAmountRow<int>(
                txn.CategoryId!.Value, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);

        var totals = await fxConverter.SumToBaseAsync(rows, cancellationToken);
        // Ranks by base-currency total, not by original amounts, and keeps at most eight
        // categories.
        var top = totals.Totals
            .Select(pair => new { CategoryId = pair.Key, Total = pair.Value })
            .OrderByDescending(row => row.Total)
            .Take(8)
            .ToList();

        // Names for the chosen ids are loaded in one query on the same context.
        var names = await context.FinancialCategories
            .Where(category => top.Select(row => row.CategoryId).Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        return top
            .Select(row => new AnalysisCategoryTotal(
                names.GetValueOrDefault(row.CategoryId, "Kategoria"),
                Math.Round(row.Total, 2, MidpointRounding.AwayFromZero)))
            .ToList();
    }

    private async Task<PeriodTotals> PeriodTotalsAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Income and expense are read in one query and split by type, which serves as the sum key
        // in the converter.
        var rows = await context.FinancialTransactions
            .Where(txn => (txn.Type == "INCOME" || txn.Type == "EXPENSE")
                && txn.TransactionDate >= from
                && txn.TransactionDate <= to)
            .Select(txn => new FxAmountRow<string>(txn.Type, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);

        var sumResult = await fxConverter.SumToBaseAsync(rows, cancellationToken);
        var income = sumResult["INCOME"];
        var expense = sumResult["EXPENSE"];
        // Net is taken from unrounded sums before each is rounded, so income 10.005 and expense
        // 5.004 give 10.01 and 5.00 but a net of 5.00, not 5.01.
        var net = income - expense;
        return new PeriodTotals(
            Math.Round(income, 2, MidpointRounding.AwayFromZero),
            Math.Round(expense, 2, MidpointRounding.AwayFromZero),
            Math.Round(net, 2, MidpointRounding.AwayFromZero));
    }

    private void EnsureScope()
    {
        // Every scoped entry point calls this first, so nothing is queried until an account is
        // selected.
        if (!accountScope.CurrentAccountId.HasValue)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Matching is case-insensitive, so "HIGH" maps to danger, "Warning" to warning and anything
    /// unrecognised, such as "low", to info.
    /// </summary>
    private static string MapSeverity(string severity) =>
        severity.ToLowerInvariant() switch
        {
            "critical" or "high" or "danger" => "danger",
            "medium" or "warning" => "warning",
            _ => "info",
        };

    /// <summary>
    /// A blank title on a threshold alert is replaced by a label chosen from its code, with a
    /// generic fallback.
    /// </summary>
    private static string ThresholdAlertTitle(string code) =>
        code switch
        {
            "LARGE_TRANSACTION" => "Nietypowo duży wydatek",
            "LOW_BALANCE" => "Niskie saldo",
            "LOW_RUNWAY" => "Niska rezerwa",
            "NEGATIVE_BALANCE" => "Ujemne saldo",
            _ => "Warto sprawdzić",
        };

    private static string RecommendationLabel(string key) =>
        key switch
        {
            "rec_increase_reserve" => "Warto budować większą rezerwę na nieprzewidziane wydatki.",
            "rec_debt_consolidation" => "Rozważ wcześniejsze spłaty lub uproszczenie kredytów.",
            "rec_negative_balance" => "Saldo jest na minusie — warto ograniczyć wydatki lub zwiększyć wpływy.",
            _ => "Utrzymuj regularne wpływy i pilnuj budżetu kategorii.",
        };

    private static string SmartAlertTitle(string key) =>
        key switch
        {
            "alert_category_spike_title" => "Wyższe wydatki w kategorii",
            "alert_large_expense_title" => "Nietypowo duży wydatek",
            _ => "Warto sprawdzić",
        };

    /// <summary>
    /// Parameters are read by position and missing ones get placeholders; in the large-expense text
    /// the currency follows the amount and the third parameter goes in parentheses. An unknown key
    /// gives an empty message.
    /// </summary>
    private static string SmartAlertMessage(
        string key,
        IReadOnlyList<object> parameters,
        string currency) =>
        key switch
        {
            "alert_category_spike_message" => string.Format(
                CultureInfo.GetCultureInfo("pl-PL"),
                "Przy obecnym tempie w {0} wydasz ok. {1}% więcej niż średnia z 3 miesięcy.",
                parameters.ElementAtOrDefault(0) ?? "tej kategorii",
                parameters.ElementAtOrDefault(1) ?? "?"),
            "alert_large_expense_message" => string.Format(
                CultureInfo.GetCultureInfo("pl-PL"),
                "{0}: {1} {3} ({2})",
                parameters.ElementAtOrDefault(0) ?? "Wydatek",
                FormatMoney(parameters.ElementAtOrDefault(1)),
                parameters.ElementAtOrDefault(2) ?? string.Empty,
                currency),
            _ => string.Empty,
        };

    /// <summary>
    /// Unknown action keys yield null, meaning the alert carries no suggested action.
    /// </summary>
    private static string? SmartAlertAction(string key) =>
        key switch
        {
            "alert_category_spike_action" => "Sprawdź transakcje i budżet tej kategorii.",
            "alert_large_expense_action" => "Zweryfikuj, czy kwota jest poprawna.",
            _ => null,
        };

    /// <summary>
    /// Decimals are formatted directly; other convertible values such as integers or doubles are
    /// first converted with the invariant culture. Both use the Polish N2 format, so 1234.5 becomes
    /// 1 234,50 with that culture's group separator, while null or non-convertible values give
    /// "0,00".
    /// </summary>
    private static string FormatMoney(object? value)
    {
        if (value is decimal d)
        {
            return d.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"));
        }

        if (value is IConvertible conv)
        {
            return conv.ToDecimal(CultureInfo.InvariantCulture).ToString("N2", CultureInfo.GetCultureInfo("pl-PL"));
        }

        return "0,00";
    }
}
