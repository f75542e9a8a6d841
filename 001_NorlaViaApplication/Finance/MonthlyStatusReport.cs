/*
 * Immutable records for a monthly financial status report: a series of monthly points, each
 * holding fund, savings, portfolio and loan balances with deltas and line items.
 */
namespace NorlaVia.Application.Finance;

/// <summary>
/// Latest is passed in separately, and nothing here ties it to an element of Points.
/// </summary>
public sealed record MonthlyStatusReport(
    DateOnly GeneratedOn,
    IReadOnlyList<MonthlyStatusPoint> Points,
    MonthlyStatusPoint Latest,
    string Currency);

/// <summary>
/// Total is supplied by the caller rather than computed from the four balances.
/// </summary>
public sealed record MonthlyStatusPoint(
    int Year,
    int Month,
    string YearMonth,
    DateOnly AsOfDate,
    decimal Funds,
    decimal Savings,
    decimal Portfolio,
    decimal Loans,
    decimal Total,
    MonthlyStatusMetricDelta FundsDelta,
    MonthlyStatusMetricDelta SavingsDelta,
    MonthlyStatusMetricDelta PortfolioDelta,
    MonthlyStatusMetricDelta LoansDelta,
    MonthlyStatusMetricDelta TotalDelta,
    IReadOnlyList<MonthlyStatusLineItem> FundItems,
    IReadOnlyList<MonthlyStatusLineItem> SavingsItems,
    IReadOnlyList<MonthlyStatusLineItem> PortfolioItems,
    IReadOnlyList<MonthlyStatusLineItem> LoanItems);
