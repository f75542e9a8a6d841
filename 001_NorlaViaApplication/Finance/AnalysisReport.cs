/*
 * Immutable records that carry one finance analysis result: a current situation snapshot, a trend
 * series, expense totals per category and alerts, all grouped by FinanceAnalysisReview for a given
 * year and month.
 */
using System.Collections.Generic;

namespace NorlaVia.Application.Finance;

public sealed record PeriodTotals(
    decimal Income,
    decimal Expense,
    decimal Net);

public sealed record AnalysisTrendPoint(
    string Label,
    decimal Income,
    decimal Expense,
    decimal Net);

public sealed record AnalysisCategoryTotal(
    string Label,
    decimal Total);

public sealed record UnifiedAlertItem(
    string Severity,
    string Title,
    string Message,
    string Action);

/// <summary>
/// ReserveMonths is nullable, so a situation can be built without a reserve figure.
/// </summary>
public sealed record AnalysisSituation(
    decimal BalanceNow,
    decimal? ReserveMonths,
    string StatusKey,
    string StatusLabel,
    string StatusHint,
    decimal Days30Net,
    decimal Days30Income,
    decimal Days30Expense);

/// <summary>
/// Currency is an optional positional parameter, so callers that omit it get "PLN".
/// </summary>
public sealed record FinanceAnalysisReview(
    AnalysisSituation Situation,
    IReadOnlyList<AnalysisTrendPoint> Trends,
    IReadOnlyList<AnalysisCategoryTotal> ExpenseCategories,
    int Year,
    int Month,
    IReadOnlyList<UnifiedAlertItem> Alerts,
    string Currency = "PLN");
