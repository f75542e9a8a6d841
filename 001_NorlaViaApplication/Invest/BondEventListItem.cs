/*
 * Immutable list row for a bond event, adding the portfolio name, optional bond code and series, a
 * type label and an imported flag.
 */
namespace NorlaVia.Application.Invest;

public sealed record BondEventListItem(
    long Id,
    int PortfolioId,
    string PortfolioName,
    int InstrumentId,
    string? BondCode,
    string? BondSeries,
    DateOnly EventDate,
    string NormalizedType,
    string TypeLabel,
    string Status,
    long? Qty,
    decimal Amount,
    string Currency,
    string? Note,
    bool IsImported);
