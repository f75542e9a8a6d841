/*
 * Immutable record carrying one instrument row for display, always with an integer Id.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestInstrumentListItem(
    int Id,
    string Symbol,
    string Name,
    string Market,
    string Currency,
    string StooqTicker,
    bool Active);
