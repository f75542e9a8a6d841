/*
 * Immutable record of one bond event's editable fields; Id, Qty and Note may be null.
 */
namespace NorlaVia.Application.Invest;

public sealed record BondEventDraft(
    long? Id,
    int PortfolioId,
    int InstrumentId,
    DateOnly EventDate,
    string NormalizedType,
    string Status,
    long? Qty,
    decimal Amount,
    string Currency,
    string? Note);
