using System.Globalization;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Import dziennych notowań ze Stooq (pobranie CSV <c>q/d/l/?s={ticker}&amp;d1=&amp;d2=&amp;i=d</c>) dla instrumentów
/// z <c>stooq_ticker</c>. Wiersze trafiają do <c>invest_prices</c> ze źródłem "stooq" (jeden wiersz na instrument i dzień).
/// Ręczne odświeżenie w module Invest wymusza pobranie; import harmonogramu pomija instrumenty
/// pobrane w czasie <see cref="PriceImportOptions.CacheTtlSeconds"/>.
/// </summary>
public sealed class PriceImportService : IScheduledPriceImportService
{
    /// <summary>
    /// Must match the name the named HttpClient is registered under.
    /// </summary>
    public const string HttpClientName = "stooq";

    /// <summary>
    /// Stored on every row and used in every price query, so rows from other sources are never read
    /// or overwritten here.
    /// </summary>
    private const string Source = "stooq";

    /// <summary>Zakres pierwszego pobrania instrumentu bez notowań.</summary>
    private const int InitialHistoryDays = 365;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IOptions<PriceImportOptions> _options;
    private readonly TimeProvider _timeProvider;

    public PriceImportService(
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IOptions<PriceImportOptions> options,
        TimeProvider timeProvider)
    {
        _httpClientFactory = httpClientFactory;
        _dbContextFactory = dbContextFactory;
        _options = options;
        _timeProvider = timeProvider;
    }

    public async Task<InvestPriceRefreshResult> RunScheduledImportAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await ImportAsync(context, null, strongRefresh: false, cancellationToken);
        // Jak przy ręcznym odświeżeniu: po zapisie notowań przeliczenie wartości portfeli.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Runs even when the import skipped or failed every instrument. The account-type filter is
        // applied in memory after all portfolios are loaded.
        foreach (var portfolio in (await context.InvestPortfolios.ToListAsync(cancellationToken)).Where(p => InvestAccountTypes.IsEquityRefreshable(p.AccountType)))
            await PortfolioMetricsEngine.RefreshPortfolioAsync(context, portfolio, now, cancellationToken);
        return result;
    }

    /// <summary>
    /// Pobiera notowania instrumentów portfela (albo wszystkich portfeli, gdy <paramref name="portfolioId"/> jest pusty).
    /// Zakres instrumentów wyznacza <see cref="PriceImportOptions.Scope"/>: "used" — instrumenty z transakcjami
    /// lub pozycjami początkowymi, "all" — wszystkie aktywne.
    /// </summary>
    public async Task<InvestPriceRefreshResult> ImportAsync(
        BranotoDbContext context, int? portfolioId, bool strongRefresh, CancellationToken cancellationToken = default)
    {
        var options = _options.Value;
        var instruments = await SelectInstrumentsAsync(context, portfolioId, options.Scope, cancellationToken);
        var messages = new List<string>();
        int updated = 0, rows = 0, skipped = 0, errors = 0;
        if (instruments.Count == 0)
        {
            messages.Add("Brak instrumentów z tickerem Stooq do odświeżenia.");
            return new InvestPriceRefreshResult(0, 0, 0, 0, messages);
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // today is the local calendar date used for the request range, while now is UTC and is
        // what FetchedAt is stored and compared in.
        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        var client = _httpClientFactory.CreateClient(HttpClientName);
        var first = true;
        foreach (var instrument in instruments)
        {
            // The filter in SelectInstrumentsAsync guarantees the ticker is not null.
            var ticker = instrument.StooqTicker!.Trim().ToLowerInvariant();
            // The newest stored bar supplies both the cache timestamp and the start of the next
            // download.
            var last = await context.InvestPrices.AsNoTracking()
                .Where(x => x.InstrumentId == instrument.Id && x.Source == Source)
                .OrderByDescending(x => x.PriceDate)
                .Select(x => new { x.PriceDate, x.FetchedAt })
                .FirstOrDefaultAsync(cancellationToken);
            if (!strongRefresh && last is not null && (now - last.FetchedAt).TotalSeconds < options.CacheTtlSeconds)
            {
                skipped++;
                continue;
            }

            // This only spaces out real requests; the first request and skipped instruments add no
            // delay.
            if (!first && options.RequestDelayMs > 0)
            {
                await Task.Delay(options.RequestDelayMs, cancellationToken);
            }

            first = false;
            // Starting at the last stored date downloads that day again, so it is overwritten with
            // the latest values. An instrument with no rows gets 365 days.
            var from = last?.PriceDate ?? today.AddDays(-InitialHistoryDays);
            string body;
            try
            {
                // DownloadAsync also reports timeouts and bad status codes as
                // HttpRequestException, so one failing ticker does not stop the rest. Caller
                // cancellation still propagates and ends the whole import.
                body = await DownloadAsync(client, BuildQuery(ticker, from, today, options.ApiKey), options, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                errors++;
                messages.Add($"{instrument.Symbol} ({ticker}): błąd pobierania — {ex.Message}");
                continue;
            }

            StooqCsvResult parsed;
            try
            {
                parsed = ParseCsv(body);
            }
            catch (FormatException ex)
            {
                errors++;
                messages.Add($"{instrument.Symbol} ({ticker}): {ex.Message}");
                continue;
            }

            // An empty response counts as skipped, not as an error.
            if (parsed.Bars.Count == 0)
            {
                skipped++;
                messages.Add($"{instrument.Symbol} ({ticker}): brak notowań od {from:yyyy-MM-dd}.");
                continue;
            }

            // Counts bars received, including ones that only overwrote existing rows.
            rows += await UpsertAsync(context, instrument, parsed.Bars, now, cancellationToken);
            updated++;
        }

        messages.Insert(0, $"Zaktualizowano {updated} instrumentów ({rows} notowań), pominięto {skipped}, błędy: {errors}.");
        return new InvestPriceRefreshResult(updated, rows, skipped, errors, messages);
    }

    private static async Task<List<InvestInstrument>> SelectInstrumentsAsync(
        BranotoDbContext context, int? portfolioId, string? scope, CancellationToken cancellationToken)
    {
        var query = context.InvestInstruments.AsNoTracking()
            .Where(x => x.Active && x.StooqTicker != null && x.StooqTicker != "");
        // A single portfolio always uses the "used" scope. A null or unknown scope also means
        // "used".
        if (portfolioId is not null || !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
        {
            var traded = context.InvestTransactions.AsNoTracking()
                .Where(x => portfolioId == null || x.PortfolioId == portfolioId)
                .Select(x => x.InstrumentId);
            var initial = context.PortfolioInitialPositions.AsNoTracking()
                .Where(x => portfolioId == null || x.PortfolioId == portfolioId)
                .Select(x => x.InstrumentId);
            // Union removes duplicate ids. The list is materialised and then used as an IN filter.
            var used = await traded.Union(initial).ToListAsync(cancellationToken);
            query = query.Where(x => used.Contains(x.Id));
        }

        return await query.OrderBy(x => x.Symbol).ToListAsync(cancellationToken);
    }

    private static string BuildQuery(string ticker, DateOnly from, DateOnly to, string? apiKey)
    {
        var query = "q/d/l/?s=" + Uri.EscapeDataString(ticker)
            + "&d1=" + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            + "&d2=" + to.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            + "&i=d";
        // The key is added only when it is not blank.
        return string.IsNullOrWhiteSpace(apiKey) ? query : query + "&apikey=" + Uri.EscapeDataString(apiKey.Trim());
    }

    /// <summary>GET z ponowieniami (MaxRetries) przy błędzie sieci, przekroczeniu czasu i odpowiedziach 5xx/429.</summary>
    private static async Task<string> DownloadAsync(
        HttpClient client, string requestUri, PriceImportOptions options, CancellationToken cancellationToken)
    {
        // MaxRetries is the total number of attempts, and there is always at least one.
        var attempts = Math.Max(1, options.MaxRetries);
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage? response = null;
            try
            {
                // On earlier attempts a network error is swallowed and retried. On the last
                // attempt it propagates.
                response = await client.GetAsync(requestUri, cancellationToken);
            }
            catch (HttpRequestException) when (attempt < attempts)
            {
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Without caller cancellation this is an HttpClient timeout. On the last attempt
                // it becomes HttpRequestException, so ImportAsync counts it as an error.
                if (attempt >= attempts)
                {
                    throw new HttpRequestException("przekroczono czas oczekiwania na Stooq.", ex);
                }
            }

            using (response)
            {
                // A null response means the attempt ended in a swallowed exception.
                var transient = response is null
                    || (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests;
                // A non-transient status such as 404 is returned or thrown at once. A transient
                // one on the last attempt reaches EnsureSuccessStatusCode and throws.
                if (response is not null && (!transient || attempt >= attempts))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync(cancellationToken);
                }
            }

            // Linear backoff: with RetryDelayMs 500 the waits are 500, 1000, 1500 ms.
            await Task.Delay(options.RetryDelayMs * attempt, cancellationToken);
        }
    }

    internal sealed record StooqBar(DateOnly Date, decimal? Open, decimal? High, decimal? Low, decimal Close, long? Volume);

    internal sealed record StooqCsvResult(IReadOnlyList<StooqBar> Bars);

    /// <summary>
    /// CSV Stooq: nagłówek "Date,Open,High,Low,Close,Volume" (stooq.com) albo
    /// "Data,Otwarcie,Najwyzszy,Najnizszy,Zamkniecie,Wolumen" (stooq.pl); "No data"/"Brak danych" = brak notowań.
    /// </summary>
    internal static StooqCsvResult ParseCsv(string body)
    {
        // CRLF is normalised and blank lines are dropped, so a trailing newline adds no row.
        var lines = body.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || lines[0].StartsWith("No data", StringComparison.OrdinalIgnoreCase)
            || lines[0].StartsWith("Brak danych", StringComparison.OrdinalIgnoreCase))
        {
            return new StooqCsvResult([]);
        }

        var header = lines[0].Split(',').Select(x => x.Trim().ToLowerInvariant()).ToList();
        int Column(params string[] names) => header.FindIndex(names.Contains);
        var date = Column("date", "data");
        var open = Column("open", "otwarcie");
        var high = Column("high", "najwyzszy");
        var low = Column("low", "najnizszy");
        var close = Column("close", "zamkniecie");
        var volume = Column("volume", "wolumen");
        // Only date and close are required. Missing optional columns give null values.
        if (date < 0 || close < 0)
        {
            throw new FormatException("nieoczekiwana odpowiedź Stooq: " + lines[0]);
        }

        var bars = new List<StooqBar>();
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',');
            // Malformed rows are skipped one by one rather than failing the whole response.
            if (cells.Length <= Math.Max(date, close)
                || !DateOnly.TryParseExact(cells[date].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                || Number(cells, close) is not { } closePrice)
            {
                continue;
            }

            var vol = Number(cells, volume);
            // Volume is parsed as decimal; Math.Round on decimal rounds half to even here.
            bars.Add(new StooqBar(day, Number(cells, open), Number(cells, high), Number(cells, low), closePrice,
                vol is null ? null : (long)Math.Round(vol.Value)));
        }

        return new StooqCsvResult(bars);
    }

    /// <summary>
    /// Invariant culture with Float style: a dot is the decimal separator, sign and exponent are
    /// allowed, and thousands separators are not. An absent column (index -1) gives null.
    /// </summary>
    private static decimal? Number(string[] cells, int index) =>
        index >= 0 && index < cells.Length
        && decimal.TryParse(cells[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    private static async Task<int> UpsertAsync(
        BranotoDbContext context, InvestInstrument instrument, IReadOnlyList<StooqBar> bars, DateTime now, CancellationToken cancellationToken)
    {
        var from = bars.Min(x => x.Date);
        var existing = await context.InvestPrices
            .Where(x => x.InstrumentId == instrument.Id && x.Source == Source && x.PriceDate >= from)
            .ToListAsync(cancellationToken);
        // ToDictionary throws if two stored rows share a date, so this relies on one row per
        // instrument, source and day.
        var byDate = existing.ToDictionary(x => x.PriceDate);
        foreach (var bar in bars)
        {
            if (!byDate.TryGetValue(bar.Date, out var price))
            {
                price = new InvestPrice { InstrumentId = instrument.Id, PriceDate = bar.Date, Currency = instrument.Currency, Source = Source };
                context.InvestPrices.Add(price);
                // Registering a new row here lets a date repeated in the response update that same
                // row, with the last bar winning.
                byDate[bar.Date] = price;
            }

            price.OpenPrice = bar.Open;
            price.HighPrice = bar.High;
            price.LowPrice = bar.Low;
            price.ClosePrice = bar.Close;
            price.Volume = bar.Volume;
            // Existing rows also take the instrument's current currency.
            price.Currency = instrument.Currency;
            price.FetchedAt = now;
        }

        // One save per instrument, so instruments already imported stay saved if a later one
        // fails.
        await context.SaveChangesAsync(cancellationToken);
        return bars.Count;
    }
}
