/*
 * Immutable per-instrument holding row; last price, market value and unrealized figures are
 * nullable, while the cost and realized figures always hold values.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPositionRow(
    int InstrumentId,
    string Symbol,
    string InstrumentName,
    long Quantity,
    decimal AvgCost,
    decimal CostBasis,
    decimal? LastPrice,
    decimal? MarketValue,
    decimal? UnrealizedPl,
    decimal RealizedPl);
