/*
 * Holds the input fields of one cash movement against a portfolio, without an id.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestCashDraft(
    int PortfolioId,
    DateOnly MovementDate,
    string MovementType,
    decimal Amount,
    string Currency,
    string? Note);
