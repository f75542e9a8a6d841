/*
 * Holds aggregate counts and totals across portfolios, wrapped in an overview record.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestSummary(
    int PortfoliosCount,
    int EquityPortfolios,
    decimal TotalNav,
    decimal TotalCash,
    decimal TotalPl,
    int InstrumentsCount,
    int OpenPositions);

public sealed record InvestOverview(InvestSummary Summary);
