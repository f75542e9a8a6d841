/*
 * Holds one portfolio's contributions per tax year, with optional limit and percent used, and a
 * total contribution figure.
 */
namespace NorlaVia.Application.Invest;

public sealed record ContributionLimitYearRow(
    int TaxYear,
    decimal Contributions,
    decimal? Limit,
    decimal? PercentUsed);

public sealed record ContributionLimitsResult(
    int PortfolioId,
    string PortfolioName,
    string AccountType,
    IReadOnlyList<ContributionLimitYearRow> Items,
    decimal TotalContributions);
