/*
 * Immutable records holding a simulation's input, one row per simulated year, and the result
 * totals setting an OKI balance against a taxable balance.
 */
namespace NorlaVia.Application.Invest;

/// <summary>
/// Positional record: all twelve values are passed in this order, so arguments of the same type can
/// be swapped silently.
/// </summary>
public sealed record OkiSimulationInput(int Years, decimal InitialCapital, decimal AnnualContribution, decimal InvestAllocPct, decimal SavingsAllocPct, decimal ReturnPct, decimal AssetTaxRatePct, decimal BelkaPct, decimal InvestmentLimit, decimal SavingsLimit, decimal LimitIndexPct, int StartCalendarYear);
public sealed record OkiSimulationYearRow(int Year, int CalendarYear, decimal Contribution, decimal OkiBalance, decimal AverageAssets, decimal TaxableBase, decimal AssetTax, decimal TaxableBalance, decimal InvestmentLimit, decimal SavingsLimit);
/// <summary>
/// Record equality compares the two lists by reference, so results with equal but separate lists
/// are unequal.
/// </summary>
public sealed record OkiSimulationResult(IReadOnlyList<OkiSimulationYearRow> Rows, decimal Contrib, decimal OkiBalance, decimal OkiAssetTaxTotal, decimal OkiNet, decimal TaxableBalance, decimal BelkaTax, decimal TaxableNet, decimal Diff, bool WorthIt, IReadOnlyList<CalculatorChartPoint> Chart);
