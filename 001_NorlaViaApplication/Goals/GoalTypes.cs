/*
 * Declares immutable records for goal data: a goal row with its amounts, deadline, status and
 * source badges, and realized expenses grouped by currency.
 */
namespace NorlaVia.Application.Goals;

/// <summary>
/// Holds one currency's realized expense items, with a total in that currency and a second total in
/// the plan currency.
/// </summary>
public sealed record GoalRealizedExpenseGroup(
    string Currency,
    decimal Total,
    decimal TotalInPlanCurrency,
    IReadOnlyList<GoalRealizedExpenseItem> Items);

/// <summary>
/// Trailing parameters are optional, so callers may omit the pace, coverage and cost-variance
/// figures, which stay null, while RealizedExpenses defaults to zero and Currency to "PLN".
/// </summary>
public sealed record GoalListItem(
    int Id,
    string Scope,
    string Name,
    string GoalType,
    string TypeLabel,
    decimal TargetAmount,
    decimal CurrentAmount,
    decimal ProgressPct,
    decimal Remaining,
    DateOnly? DueDate,
    int? DaysLeft,
    string Priority,
    string Status,
    string StatusLabel,
    bool IsDedicated,
    string? Note,
    string SourceLabel,
    IReadOnlyList<GoalSourceBadge> Sources,
    int MovementsCount,
    decimal? Pace6m = null,
    decimal? RequiredMonthlyToDue = null,
    bool? CoverageOk = null,
    decimal? CoverageShortfall = null,
    decimal RealizedExpenses = 0m,
    IReadOnlyList<GoalRealizedExpenseGroup>? RealizedExpensesBreakdown = null,
    decimal? CostVarianceAmount = null,
    decimal? CostVariancePct = null,
    decimal? CostUtilizationPct = null,
    string? CostVarianceStatus = null,
    string Currency = "PLN");
