/*
 * Holds one portfolio valuation as entered, with an optional Id and a YearMonth string.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestValuationDraft(
    int? Id,
    int PortfolioId,
    string YearMonth,
    decimal ValueAmount,
    string? Note);
