namespace NorlaVia.Application.Invest;

/// <summary>Inputs for the retirement IKE/IKZE/PPK simulation (and bond portfolio).</summary>
public sealed record RetirementSimulationInput(
    int RetirementYear,
    int MonthsLife,
    decimal MonthlyTarget,
    decimal InflationPct,
    decimal ReturnPct,
    decimal BalanceIke,
    decimal BalanceIkze,
    decimal BalancePpk,
    decimal BalanceBonds);

/// <summary>One row of the retirement breakdown table.</summary>
public sealed record RetirementBreakdownRow(string Source, decimal Current, decimal AfterTaxAtRetirement, decimal ValueAtRetirement);

/// <summary>Withdrawal-phase projection summary.</summary>
public sealed record RetirementWithdrawalSummary(
    decimal Accumulated, decimal MonthlyTarget, decimal ReturnPct, int MonthsPaid, decimal YearsPaid,
    decimal TotalWithdrawn, decimal? Remainder);
