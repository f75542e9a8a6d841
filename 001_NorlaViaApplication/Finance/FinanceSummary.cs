/*
 * Immutable records that carry a monthly finance summary for one scope, with totals, plan,
 * cashflow and planned-versus-actual amounts per category.
 */
namespace NorlaVia.Application.Finance;

/// <summary>
/// Callers that omit Currency get PLN, and FxApproximate defaults to false.
/// </summary>
public sealed record FinanceSummaryReport(
    string Scope,
    int Year,
    int Month,
    DateOnly RangeFrom,
    DateOnly RangeTo,
    FinanceSummaryTotals Totals,
    FinanceSummaryPlan Plan,
    FinanceSummaryCashflow Cashflow,
    IReadOnlyList<FinanceSummaryCategoryExecution> CategoryExecution,
    string Currency = "PLN",
    bool FxApproximate = false);

public sealed record FinanceSummaryCategoryExecution(
    int CategoryId,
    string CategoryName,
    decimal Planned,
    decimal Actual,
    decimal Remaining);
