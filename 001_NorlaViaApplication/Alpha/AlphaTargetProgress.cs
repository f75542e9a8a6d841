/*
 * Immutable record that compares current NAV with a target, giving required total, monthly and
 * weekly compounded returns.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaTargetProgress(
    double CurrentNav,
    double InitialCapital,
    double TargetValue,
    double ProgressPct,
    int DaysLeft,
    double RequiredTotalReturn,
    double RequiredMonthlyCompounded,
    double RequiredWeeklyCompounded,
    string RiskWarning,
    string Message);
