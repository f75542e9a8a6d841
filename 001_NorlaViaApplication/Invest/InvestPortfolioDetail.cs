/*
 * Immutable portfolio summary combining scalar totals with its position rows; record equality
 * compares Positions by list reference, not by contents.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPortfolioDetail(
    int Id,
    string Name,
    string AccountType,
    string BaseCurrency,
    string BrokerName,
    string Note,
    decimal? InitialValueAmount,
    DateOnly? InitialValueDate,
    decimal Nav,
    decimal Cash,
    decimal PositionsValue,
    decimal TotalPl,
    IReadOnlyList<InvestPositionRow> Positions);
