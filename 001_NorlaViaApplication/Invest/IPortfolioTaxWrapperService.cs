/*
 * Declares per-portfolio tax wrapper handling. It covers contribution limits, yearly PIT
 * settlement with a saved PIT rate, and a yearly Belka ledger with a total and a call that
 * migrates Belka from cash. It also offers synchronous IKE, IKZE and Belka simulations and a
 * deposit limit check. TaxWrapperKinds holds four lowercase string constants.
 */
namespace NorlaVia.Application.Invest;

public interface IPortfolioTaxWrapperService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<TaxWrapperDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default);

    Task<ContributionLimitsResult> GetContributionLimitsAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<PitSettlementResult> GetPitSettlementAsync(int portfolioId, CancellationToken cancellationToken = default);

    /// <summary>
    /// pitRate is nullable, so a year's rate can be saved as null, and taxYear is an int year.
    /// </summary>
    Task SavePitRateAsync(int portfolioId, int taxYear, decimal? pitRate, CancellationToken cancellationToken = default);

    Task<BelkaLedgerResult> GetBelkaLedgerAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task SaveBelkaYearAsync(int portfolioId, int taxYear, decimal amount, string? note = null, CancellationToken cancellationToken = default);

    Task MigrateBelkaFromCashAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<decimal> GetBelkaTotalAsync(int portfolioId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The simulation runs synchronously from cost and proceeds, and ratePct defaults to 19m.
    /// </summary>
    BelkaTxnSimulation SimulateBelkaTransaction(decimal cost, decimal proceeds, decimal ratePct = 19m);

    IkeSimulationResult SimulateIke(IkeSimulationInput input);

    IkzeSimulationResult SimulateIkze(IkzeSimulationInput input);

    /// <summary>
    /// The check returns no value, so its outcome reaches the caller only through how the task
    /// completes.
    /// </summary>
    Task AssertDepositWithinLimitAsync(
        int portfolioId,
        DateOnly movementDate,
        decimal amount,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Compare against these fields rather than repeating the literal strings.
/// </summary>
public static class TaxWrapperKinds
{
    public const string Limits = "limits";
    public const string Pit = "pit";
    public const string Belka = "belka";
    public const string Withdrawal = "withdrawal";
}
