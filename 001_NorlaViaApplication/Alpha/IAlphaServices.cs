/*
 * Declares the service contracts of the Alpha module: syncing the main-market universe, ingesting
 * daily bars, computing per-company features, momentum scores and opportunity statuses, building
 * the screener, and running a paper portfolio, decision journal, backtests and Monte Carlo runs.
 * Feature, scoring, status and screener methods take an asOfDate, batch methods cover the whole
 * active universe, and single-company methods take a long companyId. The license gate offers both
 * a boolean check and a throwing check.
 */
namespace NorlaVia.Application.Alpha;

/// <summary>Dostęp do modułu GPW Alpha (add-on licencji „gpw_alpha”).</summary>
public interface IAlphaLicenseGate
{
    /// <summary>
    /// Returns the lock state as a bool for callers that branch on it; EnsureUnlockedAsync below is
    /// the throwing counterpart.
    /// </summary>
    Task<bool> IsUnlockedAsync(CancellationToken cancellationToken = default);

    /// <exception cref="AlphaLicenseRequiredException">Gdy moduł jest zablokowany.</exception>
    Task EnsureUnlockedAsync(CancellationToken cancellationToken = default);
}

public interface IAlphaUniverseService
{
    Task<AlphaUniverseSyncResult> SyncMainMarketAsync(CancellationToken cancellationToken = default);

    Task<int> CountActiveUniverseAsync(CancellationToken cancellationToken = default);
}

public interface IAlphaUniverseFilterService
{
    Task<AlphaUniverseFilterSnapshot> GetDefaultAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// filterId is optional in both evaluation and counting; evaluation returns per-company rows,
    /// while CountPassingAsync returns only a number.
    /// </summary>
    Task<IReadOnlyList<AlphaUniverseCompanyRow>> EvaluateUniverseAsync(long? filterId = null, CancellationToken cancellationToken = default);

    Task<int> CountPassingAsync(long? filterId = null, CancellationToken cancellationToken = default);
}

public interface IAlphaMarketDataService
{
    /// <summary>
    /// Both date bounds default to null, matching the nullable bounds of
    /// IMarketDataFeed.GetDailyBarsAsync.
    /// </summary>
    Task<AlphaOhlcvIngestResult> IngestActiveUniverseAndWigAsync(DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bars are counted by ticker and exchange strings rather than by companyId.
    /// </summary>
    Task<int> CountBarsAsync(string ticker, string exchange, CancellationToken cancellationToken = default);
}

public interface IAlphaFeatureService
{
    /// <summary>
    /// Computing for one company and computing for the whole active universe return the same
    /// AlphaFeatureComputeResult shape.
    /// </summary>
    Task<AlphaFeatureComputeResult> ComputeCompanyAsOfAsync(long companyId, DateOnly asOfDate, CancellationToken cancellationToken = default);

    Task<AlphaFeatureComputeResult> ComputeActiveUniverseAsOfAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reading features adds an optional visibleAt timestamp on top of companyId and asOfDate.
    /// </summary>
    Task<IReadOnlyList<AlphaComputedFeature>> GetFeaturesAsync(long companyId, DateOnly asOfDate, DateTime? visibleAt = null, CancellationToken cancellationToken = default);
}

public interface IAlphaScoringService
{
    Task<AlphaScoringBatchResult> ScoreActiveUniverseMomentumAsOfAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// The ranking is keyed only by asOfDate, the same key the scoring batch takes.
    /// </summary>
    Task<IReadOnlyList<AlphaMomentumRankingRow>> GetMomentumRankingAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);
}

public interface IAlphaOpportunityStatusService
{
    Task<AlphaOpportunityBatchResult> EvaluateActiveUniverseAsOfAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AlphaOpportunityStatusResult>> GetStatusesAsOfAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);
}

public interface IAlphaTargetEngineService
{
    Task<AlphaTargetProgress> GetProgressAsync(CancellationToken cancellationToken = default);
}

public interface IAlphaMonteCarloService
{
    Task<AlphaMonteCarloResult> RunAsync(AlphaMonteCarloRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle the case where there is no latest run.
    /// </summary>
    Task<AlphaMonteCarloResult?> GetLatestAsync(CancellationToken cancellationToken = default);
}

public interface IAlphaScreenerService
{
    Task<AlphaScreenerSnapshot> GetSnapshotAsync(DateOnly asOfDate, CancellationToken cancellationToken = default);
}

public interface IAlphaPaperPortfolioService
{
    Task<AlphaPaperSnapshot> GetActiveSnapshotAsync(CancellationToken cancellationToken = default);

    Task<AlphaPaperOrderResult> PlaceOrderAsync(AlphaPaperOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ticker lookup returns a nullable id, which lets an unknown ticker be reported without an
    /// exception; other Alpha methods then take that long id.
    /// </summary>
    Task<long?> FindCompanyIdByTickerAsync(string ticker, CancellationToken cancellationToken = default);
}

/// <summary>Dziennik decyzji: tylko dopisywanie i podsumowanie (post-mortem).</summary>
public interface IAlphaDecisionJournalService
{
    Task<AlphaJournalEntryDto> AppendAsync(AlphaJournalAppendRequest request, CancellationToken cancellationToken = default);

    Task<AlphaJournalEntryDto> CompletePostMortemAsync(AlphaJournalPostMortemRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Listing defaults to the 50 most recent entries.
    /// </summary>
    Task<IReadOnlyList<AlphaJournalEntryDto>> ListRecentAsync(int limit = 50, CancellationToken cancellationToken = default);
}

public interface IAlphaBacktestService
{
    Task<AlphaBacktestRunSummary> RunAsync(AlphaBacktestRunRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Listing defaults to 20 runs.
    /// </summary>
    Task<IReadOnlyList<AlphaBacktestRunSummary>> ListRunsAsync(int take = 20, CancellationToken cancellationToken = default);
}

public interface IAlphaCompanyDashboardService
{
    /// <summary>
    /// Dashboard lookup is by ticker, and its result is nullable.
    /// </summary>
    Task<AlphaCompanyDashboard?> GetByTickerAsync(string ticker, CancellationToken cancellationToken = default);
}

public interface IAlphaProbabilityService
{
    /// <summary>
    /// Takes a companyId directly, unlike the dashboard, which takes a ticker.
    /// </summary>
    Task<AlphaProbabilityEstimate> EstimateAsync(long companyId, CancellationToken cancellationToken = default);
}

public interface IAlphaFundamentalsIngestService
{
    Task<int> UpsertPitAsync(AlphaFundamentalPitUpsert row, CancellationToken cancellationToken = default);
}
