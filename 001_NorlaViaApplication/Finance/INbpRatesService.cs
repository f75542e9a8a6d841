/*
 * Declares the rate cache and its queries: reading all rates or only those flagged for the
 * dictionary, setting that flag per currency code, converting an amount between currencies
 * optionally as of a date, and fetching daily points for several codes over a date range. Reading
 * the metadata, refreshing and refreshing only when stale all return NbpCacheMeta.
 */
namespace NorlaVia.Application.Finance;

/// <summary>Kursy średnie NBP: lokalny cache tabel A/B, historia dzienna i przeliczenia walut.</summary>
public interface INbpRatesService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NbpFxRateItem>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NbpFxRateItem>> GetDictionaryAsync(CancellationToken cancellationToken = default);

    Task SetShowInDictionaryAsync(string code, bool showInDictionary, CancellationToken cancellationToken = default);

    Task<ConvertedAmount> ConvertAmountAsync(
        decimal amount,
        string fromCurrency,
        string toCurrency,
        DateOnly? asOfDate = null,
        CancellationToken cancellationToken = default);

    Task<NbpCacheMeta> GetCacheMetaAsync(CancellationToken cancellationToken = default);

    Task<NbpCacheMeta> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The age limit defaults to 3600 seconds, and force is a separate flag that defaults to false.
    /// </summary>
    Task<NbpCacheMeta> RefreshIfStaleAsync(int maxAgeSeconds = 3600, bool force = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NbpDailyRatePoint>> GetDailyRatesAsync(
        IReadOnlyCollection<string> codes,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken = default);
}
