/*
 * Immutable record holding four counters and a message list that summarise a bond interest
 * refresh.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestBondInterestRefreshResult(
    int Updated,
    int RowsUpserted,
    int Skipped,
    int Errors,
    IReadOnlyList<string> Messages);
