/*
 * Describes one listed portfolio valuation, with a required id and the portfolio's name.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestValuationListItem(
    int Id,
    int PortfolioId,
    string PortfolioName,
    string YearMonth,
    decimal ValueAmount,
    string? Note);
