/*
 * Carries one portfolio row for listing: identity, type and label, valuation totals, and flags
 * that gate per-type features.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPortfolioListItem(
    int Id,
    string Name,
    string AccountType,
    string TypeLabel,
    string BaseCurrency,
    decimal Nav,
    decimal Cash,
    decimal PositionsValue,
    decimal TotalPl,
    bool CanRefreshPrices,
    bool CanEditEquity,
    bool IsManualValuation,
    bool IsBond);
