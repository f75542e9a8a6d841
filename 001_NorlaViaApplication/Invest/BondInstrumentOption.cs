/*
 * Immutable id, code, series, symbol and name of one bond instrument.
 */
namespace NorlaVia.Application.Invest;

public sealed record BondInstrumentOption(
    int Id,
    string BondCode,
    string BondSeries,
    string Symbol,
    string Name);
