/*
 * Immutable records of per-instrument bond value figures, plus a totals row that has the same
 * shape as each item.
 */
namespace NorlaVia.Application.Invest;

public sealed record BondKpiResult(
    IReadOnlyList<BondKpiRow> Items,
    BondKpiRow Totals);

public sealed record BondKpiRow(
    int InstrumentId,
    string BondCode,
    string BondSeries,
    string Symbol,
    decimal BoughtValue,
    decimal RedeemedValue,
    decimal InterestValue,
    decimal PayoutValue,
    decimal TaxValue,
    decimal FeeValue);
