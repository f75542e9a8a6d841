/*
 * Fetches an exchange's symbol universe and per-symbol daily OHLCV bars from the EODHD REST API,
 * and turns every failure except cancellation into an empty list marked Missing by the quality
 * gate. ListExchangeSymbolsAsync calls FetchSymbolListAsync twice, first for active and then for
 * delisted listings, and merges the rows by ticker. GetDailyBarsAsync sends one eod request and
 * maps each usable row to a bar. Both paths use the named HttpClient, the configured API key and
 * an optional RequestDelayMs pause after each successful response. The gate gives each symbol or
 * bar its own verdict, plus one overall verdict for the list.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Configuration;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// EODHD REST: /api/exchange-symbol-list + /api/eod/{ticker}.{exchange}.
/// API key tylko z konfiguracji; brak klucza → Missing.
/// </summary>
internal sealed class EodhdMarketDataFeed : IMarketDataFeed
{
    public const string SourceName = "eodhd";

    /// <summary>
    /// The HttpClient is taken from the factory under this name. Relative paths such as eod/...
    /// resolve only when that named client has a base address; without one, GetAsync throws and the
    /// catch blocks turn the error into Missing.
    /// </summary>
    public const string HttpClientName = "eodhd";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AlphaDataOptions _options;
    private readonly IDataQualityGate _qualityGate;

    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys such as code or close bind to the
    /// PascalCase row properties. adjusted_close still needs its explicit attribute, because the
    /// underscore never matches AdjustedClose.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public EodhdMarketDataFeed(
        IHttpClientFactory httpClientFactory,
        IOptions<AlphaDataOptions> options,
        IDataQualityGate qualityGate)
    {
        _httpClientFactory = httpClientFactory;
        _qualityGate = qualityGate;
        // The options value is read once here, so every request uses the key, default exchange
        // code and delay that were present at construction.
        _options = options.Value;
    }

    public string ProviderName => SourceName;

    public async Task<AlphaFeedListResult<AlphaExchangeSymbol>> ListExchangeSymbolsAsync(
        string exchangeCode,
        CancellationToken cancellationToken = default)
    {
        // Without a key, no request is made and the caller gets an empty list with a Missing
        // verdict instead of an exception.
        if (!_options.HasApiKey)
        {
            return new AlphaFeedListResult<AlphaExchangeSymbol>(
                Array.Empty<AlphaExchangeSymbol>(),
                _qualityGate.Missing(SourceName,
                    "Brak AlphaData:ApiKey — skonfiguruj klucz EODHD (nie commitować sekretu)."));
        }

        // A blank argument falls back to the configured exchange code as is. Otherwise the code is
        // trimmed and upper-cased, so " xyz " becomes "XYZ".
        var exchange = string.IsNullOrWhiteSpace(exchangeCode)
            ? _options.ExchangeCode
            : exchangeCode.Trim().ToUpperInvariant();

        try
        {
            // The two lists are fetched one after the other, not in parallel, so the configured
            // delay spaces the requests. A failure in either fetch sends the whole call to the
            // catch-all below.
            var active = await FetchSymbolListAsync(exchange, delisted: false, cancellationToken).ConfigureAwait(false);
            var delisted = await FetchSymbolListAsync(exchange, delisted: true, cancellationToken).ConfigureAwait(false);

            // Delisted rows are written last and overwrite an active row with the same ticker, so
            // that symbol ends up DELISTED. For example, 300 active and 40 delisted rows that
            // share 5 tickers give 335 unique entries.
            var merged = new Dictionary<string, AlphaExchangeSymbol>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in active)
                merged[row.Ticker] = row;
            foreach (var row in delisted)
                merged[row.Ticker] = row;

            // Sorting by ticker gives an order that does not depend on the API's response order.
            // An empty merge is reported as Missing, not as an Ok with no items.
            var list = merged.Values.OrderBy(x => x.Ticker, StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0)
            {
                return new AlphaFeedListResult<AlphaExchangeSymbol>(
                    Array.Empty<AlphaExchangeSymbol>(),
                    _qualityGate.Missing(SourceName, $"EODHD zwróciło pustą listę dla {exchange}."));
            }

            return new AlphaFeedListResult<AlphaExchangeSymbol>(
                list,
                _qualityGate.Ok(SourceName, 1.0, $"EODHD {exchange}: {active.Count} active + {delisted.Count} delisted → {list.Count} unique."));
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other exception becomes an empty
            // Missing result carrying the exception message, including the
            // InvalidOperationException that FetchSymbolListAsync raises for HTTP or error
            // payloads.
            throw;
        }
        catch (Exception ex)
        {
            return new AlphaFeedListResult<AlphaExchangeSymbol>(
                Array.Empty<AlphaExchangeSymbol>(),
                _qualityGate.Missing(SourceName, $"EODHD universe error: {ex.Message}"));
        }
    }

    public async Task<AlphaFeedListResult<AlphaDailyBar>> GetDailyBarsAsync(
        string eodhdSymbol,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        if (!_options.HasApiKey)
        {
            return new AlphaFeedListResult<AlphaDailyBar>(
                Array.Empty<AlphaDailyBar>(),
                _qualityGate.Missing(SourceName, $"Brak AlphaData:ApiKey — nie pobrano OHLCV dla {eodhdSymbol}."));
        }

        // The symbol, for example an EodhdSymbol built by FetchSymbolListAsync, is trimmed and
        // upper-cased. It also becomes the Symbol of every returned bar.
        var symbol = string.IsNullOrWhiteSpace(eodhdSymbol)
            ? string.Empty
            : eodhdSymbol.Trim().ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(symbol))
        {
            return new AlphaFeedListResult<AlphaDailyBar>(
                Array.Empty<AlphaDailyBar>(),
                _qualityGate.Missing(SourceName, "Brak symbolu EODHD."));
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // The key is trimmed and escaped for the query string, and fmt, period and order are
            // the same on every call. Dates are added only when given, in invariant yyyy-MM-dd
            // form, so leaving out both sends no date bounds.
            var query = new List<string>
            {
                $"api_token={Uri.EscapeDataString(_options.ApiKey.Trim())}",
                "fmt=json",
                "period=d",
                "order=a",
            };
            if (fromDate.HasValue)
                query.Add($"from={fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
            if (toDate.HasValue)
                query.Add($"to={toDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");

            var url = $"eod/{Uri.EscapeDataString(symbol)}?{string.Join('&', query)}";

            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that the first 200 characters of an
            // error response can go into the Missing message.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new AlphaFeedListResult<AlphaDailyBar>(
                    Array.Empty<AlphaDailyBar>(),
                    _qualityGate.Missing(SourceName, $"EODHD OHLCV HTTP {(int)response.StatusCode}: {Truncate(json, 200)}"));
            }

            // A success status can still carry an error payload, so any body containing the quoted
            // word error, in any letter case, counts as a failure. This also rejects a valid body
            // that contains that text as a key or a quoted value.
            if (string.IsNullOrWhiteSpace(json) || json.Contains("\"error\"", StringComparison.OrdinalIgnoreCase))
            {
                return new AlphaFeedListResult<AlphaDailyBar>(
                    Array.Empty<AlphaDailyBar>(),
                    _qualityGate.Missing(SourceName, Truncate(json, 200)));
            }

            // A JSON null deserialises to null and is replaced by an empty list, which ends in the
            // empty-bars Missing result below. A negative RequestDelayMs is clamped to zero, and
            // zero skips the pause.
            var rows = JsonSerializer.Deserialize<List<EodhdEodRow>>(json, JsonOptions) ?? [];
            var delay = Math.Max(0, _options.RequestDelayMs);
            if (delay > 0)
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

            var bars = new List<AlphaDailyBar>();
            foreach (var row in rows)
            {
                // Rows with an unparseable date, or with any of open, high, low or close missing,
                // are skipped rather than failing the request. Adjusted close and volume may stay
                // null.
                if (!DateOnly.TryParse(row.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var barDate))
                    continue;
                if (row.Open is null || row.High is null || row.Low is null || row.Close is null)
                    continue;

                // AvailableAtUtc is derived from the bar date through the session end-of-day
                // conversion, not from the fetch time, so backfilled history is stamped for its
                // own trading day.
                var ingestedAt = AlphaMarketDataService.ToSessionEodUtc(barDate);
                // Turnover is close times volume, or null when volume is missing. For example,
                // close 25.5 and volume 2000 give 51000.
                var turnover = row.Volume.HasValue ? row.Close.Value * row.Volume.Value : (double?)null;
                var bar = new AlphaDailyBar(
                    Symbol: symbol,
                    BarDate: barDate,
                    Open: row.Open.Value,
                    High: row.High.Value,
                    Low: row.Low.Value,
                    Close: row.Close.Value,
                    AdjClose: row.AdjustedClose,
                    Volume: row.Volume,
                    Turnover: turnover,
                    AvailableAtUtc: ingestedAt,
                    Meta: _qualityGate.Ok(SourceName, 1.0));
                // The bar is first built with a placeholder Ok verdict because the gate needs the
                // complete record; the gate's evaluation then replaces that Meta.
                bars.Add(bar with { Meta = _qualityGate.EvaluateDailyBar(bar, SourceName) });
            }

            // When every row was skipped or the array was empty, the call reports Missing instead
            // of an Ok with zero bars.
            if (bars.Count == 0)
            {
                return new AlphaFeedListResult<AlphaDailyBar>(
                    Array.Empty<AlphaDailyBar>(),
                    _qualityGate.Missing(SourceName, $"EODHD OHLCV puste dla {symbol}."));
            }

            return new AlphaFeedListResult<AlphaDailyBar>(
                bars,
                _qualityGate.Ok(SourceName, 1.0, $"{bars.Count} bar(s) EODHD {symbol}."));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new AlphaFeedListResult<AlphaDailyBar>(
                Array.Empty<AlphaDailyBar>(),
                _qualityGate.Missing(SourceName, $"EODHD OHLCV error: {ex.Message}"));
        }
    }

    /// <summary>
    /// Fetches one listing set for the exchange and throws on an HTTP failure or an error payload,
    /// leaving the caller to turn the exception into Missing. Rows without a code or name are
    /// dropped, as are rows whose type fails IsCommonStock.
    /// </summary>
    private async Task<IReadOnlyList<AlphaExchangeSymbol>> FetchSymbolListAsync(
        string exchange,
        bool delisted,
        CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        var deListedFlag = delisted ? "1" : "0";
        var url = $"exchange-symbol-list/{Uri.EscapeDataString(exchange)}" +
                  $"?api_token={Uri.EscapeDataString(_options.ApiKey.Trim())}" +
                  $"&fmt=json&type=common_stock&delisted={deListedFlag}";

        using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {Truncate(json, 200)}");
        if (string.IsNullOrWhiteSpace(json) || json.Contains("\"error\"", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Truncate(json, 200));

        var rows = JsonSerializer.Deserialize<List<EodhdSymbolRow>>(json, JsonOptions) ?? [];
        _ = DateTime.UtcNow;
        var delay = Math.Max(0, _options.RequestDelayMs);
        if (delay > 0)
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

        var list = new List<AlphaExchangeSymbol>();
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Code) || string.IsNullOrWhiteSpace(row.Name))
                continue;
            if (!IsCommonStock(row.Type))
                continue;

            // Each kept ticker is upper-cased and joined with the requested exchange, so code
            // "abc" on "XYZ" gives ABC.XYZ. The stored Exchange is always GPW_MAIN whatever the
            // request code, and a blank currency defaults to PLN.
            var ticker = row.Code.Trim().ToUpperInvariant();
            var eodhd = $"{ticker}.{exchange}";
            var status = delisted ? "DELISTED" : "ACTIVE";
            var symbol = new AlphaExchangeSymbol(
                Ticker: ticker,
                Isin: string.IsNullOrWhiteSpace(row.Isin) ? null : row.Isin.Trim(),
                Name: row.Name.Trim(),
                EodhdSymbol: eodhd,
                Exchange: "GPW_MAIN",
                Currency: string.IsNullOrWhiteSpace(row.Currency) ? "PLN" : row.Currency.Trim().ToUpperInvariant(),
                ListingStatus: status,
                Meta: _qualityGate.Ok(SourceName, 1.0));
            // As with bars, the placeholder Ok meta is replaced by the gate's evaluation of the
            // finished symbol.
            list.Add(symbol with { Meta = _qualityGate.EvaluateMarketSymbol(symbol, SourceName) });
        }

        return list;
    }

    /// <summary>Akcje zwykłe — odrzuca inne typy (ETF, fund, bond, preferred, etc.).</summary>
    private static bool IsCommonStock(string? type)
        => string.IsNullOrWhiteSpace(type) ||
           type.Contains("common", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(type, "stock", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shortens API bodies placed in messages to max characters plus an ellipsis. A 500-character
    /// body becomes its first 200 characters followed by "…".
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Mirrors one element of the exchange-symbol-list array. Country and Exchange are bound but
    /// never read by the mapping.
    /// </summary>
    private sealed class EodhdSymbolRow
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Country { get; set; }
        public string? Exchange { get; set; }
        public string? Currency { get; set; }
        public string? Type { get; set; }
        public string? Isin { get; set; }
    }

    /// <summary>
    /// Mirrors one element of the eod array. Every field is nullable, so incomplete rows still
    /// deserialise and are filtered during mapping instead of failing the whole payload.
    /// </summary>
    private sealed class EodhdEodRow
    {
        public string? Date { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? Close { get; set; }

        [JsonPropertyName("adjusted_close")]
        public double? AdjustedClose { get; set; }

        public double? Volume { get; set; }
    }
}
