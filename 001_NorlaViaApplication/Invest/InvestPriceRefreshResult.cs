/*
 * Immutable record with the same shape as the bond result, summarising a price refresh.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPriceRefreshResult(
    int Updated,
    int RowsUpserted,
    int Skipped,
    int Errors,
    IReadOnlyList<string> Messages);
