/*
 * Describes one listed cash movement, adding its id, the portfolio's name and an IsAuto flag.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestCashListItem(
    long Id,
    int PortfolioId,
    string PortfolioName,
    DateOnly MovementDate,
    string MovementType,
    decimal Amount,
    string Currency,
    string? Note,
    bool IsAuto);
