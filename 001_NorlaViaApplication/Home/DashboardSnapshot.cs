namespace NorlaVia.Application.Home;

/// <summary>
/// Snapshot stanu dashboardu: dane do wyświetlenia wraz z flagami aktywnych modułów.
/// </summary>
public sealed record DashboardSnapshot(
    string Currency,
    int Year,
    int Month,
    string MonthLabel,
    bool HasFinance,
    bool HasInvest,
    bool HasAssets,
    bool HasPlaner,
    string TodayDateLabel,
    int TodayOpenTaskCount,
    DashboardFinanceStats Finance,
    DashboardOverview Overview,
    IReadOnlyList<DashboardAccountBalance> Accounts,
    IReadOnlyList<DashboardRecentTransaction> RecentTransactions,
    IReadOnlyList<DashboardUpcomingPayment> UpcomingPayments);
