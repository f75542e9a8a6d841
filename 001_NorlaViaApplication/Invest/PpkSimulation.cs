namespace NorlaVia.Application.Invest;

/// <summary>Result of the PPK projection.</summary>
public sealed record PpkSimulationResult(
    IReadOnlyList<PpkSimulationMonthRow> Rows,
    decimal Emp, decimal Empr, decimal Pit, decimal Payout,
    decimal ToZus, decimal StateLost, decimal Belka, decimal NetCash,
    int RefundEvery, bool NetCashPositive,
    IReadOnlyList<CalculatorChartPoint> Chart);
