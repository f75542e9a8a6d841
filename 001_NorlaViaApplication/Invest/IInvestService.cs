/*
 * Declares the investment register. It covers portfolios and instruments, and the ledgers of
 * transactions, dividends, cash, valuations and bond events. It also refreshes prices, bond
 * interest and metrics, reports bond KPIs, imports bond files and returns time series. Ledger
 * lists and both refresh calls take a nullable portfolio id, while bond positions, KPIs, import,
 * reset and portfolio time series require one. Every save takes a draft and returns a list item or
 * a detail, and single-record deletes take that record's id.
 */
namespace NorlaVia.Application.Invest;

public interface IInvestService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<InvestOverview> GetOverviewAsync(CancellationToken cancellationToken = default);

    Task<InvestFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestPortfolioListItem>> ListPortfoliosAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is nullable, so callers must handle a portfolio that is not found.
    /// </summary>
    Task<InvestPortfolioDetail?> GetPortfolioAsync(int id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestPerformanceRow>> ListPortfolioPerformanceAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<InvestPortfolioDetail> SavePortfolioAsync(InvestPortfolioDraft draft, CancellationToken cancellationToken = default);

    Task DeletePortfolioAsync(int id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestInstrumentListItem>> ListInstrumentsAsync(CancellationToken cancellationToken = default);

    Task<InvestInstrumentListItem> SaveInstrumentAsync(InvestInstrumentDraft draft, CancellationToken cancellationToken = default);

    Task DeleteInstrumentAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// portfolioId is nullable here and in the other ledger lists, so a caller may pass no
    /// portfolio at all.
    /// </summary>
    Task<IReadOnlyList<InvestTransactionListItem>> ListTransactionsAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<InvestTransactionListItem> SaveTransactionAsync(InvestTransactionDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// Transaction ids are long, like dividend, cash and bond event ids, whereas portfolio,
    /// instrument and valuation ids are int. Keep the two types apart when passing ids between
    /// calls.
    /// </summary>
    Task DeleteTransactionAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestDividendListItem>> ListDividendsAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<InvestDividendListItem> SaveDividendAsync(InvestDividendDraft draft, CancellationToken cancellationToken = default);

    Task DeleteDividendAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestCashListItem>> ListCashAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<InvestCashListItem> SaveCashAsync(InvestCashDraft draft, CancellationToken cancellationToken = default);

    Task DeleteCashAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvestValuationListItem>> ListValuationsAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<InvestValuationListItem> SaveValuationAsync(InvestValuationDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// Valuation ids are int, unlike the other ledger records in this interface, which use long.
    /// </summary>
    Task DeleteValuationAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both refresh calls accept a nullable portfolio id and return a result object.
    /// RefreshMetricsAsync below requires a concrete portfolio and returns no value.
    /// </summary>
    Task<InvestPriceRefreshResult> RefreshPricesAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<InvestBondInterestRefreshResult> RefreshBondInterestAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task RefreshMetricsAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BondPositionRow>> ListBondPositionsAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BondEventListItem>> ListBondEventsAsync(int? portfolioId, CancellationToken cancellationToken = default);

    Task<BondEventListItem> SaveBondEventAsync(BondEventDraft draft, CancellationToken cancellationToken = default);

    Task DeleteBondEventAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The path that locates the file and originalFileName are passed as separate strings, so the
    /// two can differ.
    /// </summary>
    Task<BondImportResult> ImportBondBosAsync(int portfolioId, string filePath, string originalFileName, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BondImportBatchItem>> ListBondImportBatchesAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<BondResetResult> ResetBondPortfolioAsync(int portfolioId, CancellationToken cancellationToken = default);

    /// <summary>
    /// instrumentIds is optional and defaults to null, and the call returns a result object for the
    /// portfolio.
    /// </summary>
    Task<BondInstrumentsDeleteResult> DeleteBondInstrumentsAsync(int portfolioId, IReadOnlyList<int>? instrumentIds = null, CancellationToken cancellationToken = default);

    Task<BondKpiResult> GetBondKpiAsync(int portfolioId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BondInstrumentOption>> ListBondInstrumentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// range is a string that defaults to "365", not a number. The account-wide series below uses
    /// the same default and takes no portfolio id.
    /// </summary>
    Task<InvestTimeseriesResult> GetTimeseriesAsync(int portfolioId, string range = "365", CancellationToken cancellationToken = default);

    Task<InvestAccountTimeseriesResult> GetAccountTimeseriesAsync(string range = "365", CancellationToken cancellationToken = default);
}
