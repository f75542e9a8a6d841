/*
 * Immutable per-instrument result row with value equality; the unrealized and percentage figures
 * are nullable and may be absent.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPerformanceRow(
    int InstrumentId,
    string Symbol,
    string InstrumentName,
    long Quantity,
    bool IsClosed,
    decimal RealizedPl,
    decimal? UnrealizedPl,
    decimal DividendsNet,
    decimal FeesTotal,
    decimal TotalPl,
    decimal? PlPct);
