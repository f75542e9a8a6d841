/*
 * Immutable records that carry NBP cache metadata, a converted amount with its effective date,
 * daily mid rates and finance summary figures for totals, plan and cashflow; they only hold values
 * and compute nothing.
 */
namespace NorlaVia.Application.Finance;

public sealed record NbpCacheMeta(
    string LastFetchedAt,
    string EffectiveDate,
    string TableType,
    string TableNo,
    int Count,
    bool Refreshed);

public sealed record ConvertedAmount(
    decimal Amount,
    string EffectiveDate);

/// <summary>
/// RateDate is a DateOnly here, while the other records keep their dates as strings.
/// </summary>
public sealed record NbpDailyRatePoint(
    string Code,
    DateOnly RateDate,
    decimal Mid);

public sealed record FinanceSummaryTotals(
    decimal Income,
    decimal Expense,
    decimal Net,
    decimal Transfers);

public sealed record FinanceSummaryPlan(
    decimal Income,
    decimal Expense,
    decimal Net,
    decimal RemainingIncome,
    decimal RemainingExpense,
    decimal RemainingNet);

public sealed record FinanceSummaryCashflow(
    decimal AccountsBalanceNow,
    decimal AccountsBalanceStart,
    decimal ProjectedEndBalance,
    decimal BufferAfterPlannedExpenses);
