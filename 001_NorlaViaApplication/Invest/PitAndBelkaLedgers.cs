/*
 * Immutable records holding per-year relief rows with totals for a portfolio, per-year ledger rows
 * with a total, and one transaction's gain, tax and net. They carry data only.
 */
namespace NorlaVia.Application.Invest;

/// <summary>
/// The rate, limit and percent fields are nullable, so a row can leave them empty and still carry
/// its amounts.
/// </summary>
public sealed record PitSettlementYearRow(
    int TaxYear,
    decimal Contributions,
    decimal? PitRate,
    decimal? IkzeLimit,
    decimal? PercentUsed,
    decimal Relief);

public sealed record PitSettlementResult(
    int PortfolioId,
    string PortfolioName,
    string AccountType,
    IReadOnlyList<PitSettlementYearRow> Items,
    decimal TotalContributions,
    decimal TotalRelief,
    IReadOnlyList<decimal> AllowedRates);

public sealed record BelkaYearRow(int TaxYear, decimal Amount, string Note);

public sealed record BelkaLedgerResult(
    int PortfolioId,
    int MinYear,
    int MaxYear,
    IReadOnlyList<BelkaYearRow> Items,
    decimal Total);

public sealed record BelkaTxnSimulation(decimal Gain, decimal Tax, decimal Net);
