/*
 * Declares immutable records with value equality and no logic: one holds the parameters of a PPK
 * simulation, one holds a single month's computed amounts, and one holds a labelled point with two
 * chart values.
 */
namespace NorlaVia.Application.Invest;

public sealed record PpkSimulationInput(decimal Salary, decimal EmpPct, decimal EmprPct, decimal PitPct, decimal BelkaPct, decimal ReturnPct, decimal FeePct, int Months, int RefundEvery, bool IncludeWelcome, bool IncludeAnnual, int WelcomeMonth, int AnnualDelay, decimal MinWage, string Reduced);
public sealed record PpkSimulationMonthRow(int Month, decimal Emp, decimal Empr, decimal Pit, decimal Payout, decimal ToZus, decimal StateLost, decimal Belka);
public sealed record CalculatorChartPoint(string Label, decimal Primary, decimal Secondary);
