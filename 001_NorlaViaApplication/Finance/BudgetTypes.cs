namespace NorlaVia.Application.Finance;

// Read-side model for one month of the budget.
public sealed record BudgetMonthView(
    int Year,
    int Month,
    IReadOnlyList<BudgetMonthRow> Grid,
    BudgetMonthTotals Totals,
    BudgetYearPlan YearPlan,
    // Defaults to PLN.
    string Currency = "PLN",
    // True when the totals are only approximate because of currency conversion.
    bool FxApproximate = false);

// Totals for the plan-vs-execution summary.
public sealed record BudgetYearPlan(decimal Planned, decimal Actual, decimal Remaining);

// Write-side input for adding/editing a single budget entry.
public sealed record BudgetDraft(
    long? Id,
    int Year,
    int Month,
    int CategoryId,
    decimal Amount,
    DateOnly? PaymentDate,
    string Currency);

// One budget rule, enriched with its category's name, for listing and editing.
public sealed record BudgetRuleListItem(
    long Id,
    int CategoryId,
    string CategoryName,
    string Kind,
    decimal Amount,
    string Currency,
    string Frequency,
    int MonthsMask,
    string Distribution,
    int? PaymentDay,
    int? StartYear,
    int? EndYear,
    string? Note,
    bool IsActive);
