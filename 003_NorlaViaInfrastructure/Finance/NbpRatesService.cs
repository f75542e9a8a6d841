/*
 * Keeps a database cache of NBP mid exchange rates and converts amounts between currencies through
 * PLN. RefreshAsync downloads the current A and B tables over the named "nbp" HTTP client, upserts
 * one NbpFxRates row per code plus a PLN row with Mid 1, and writes the same fixings as daily
 * points; RefreshIfStaleAsync calls it when the newest FetchedAt is too old. GetDailyRatesAsync
 * reads NbpFxDailyRates and fills uncovered ranges from the series API in chunks of at most 93
 * days, remembering each attempted range in per-instance state. Most reads first call
 * IsSchemaReadyAsync and return empty results instead of throwing when the cache table cannot be
 * queried. All timestamps are local wall-clock times taken from the injected TimeProvider.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Infrastructure.Finance;

public sealed class NbpRatesService : INbpRatesService
{
    /// <summary>
    /// Warning 2101, logged with the exception when fetching or saving history for one currency
    /// fails inside GetDailyRatesAsync; the loop then moves on to the next code.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogHistoryFetchFailed =
        LoggerMessage.Define<string>(LogLevel.Warning, new EventId(2101, nameof(NbpRatesService)),
            "Nie udało się pobrać historii kursów NBP dla {Code}.");

    /// <summary>
    /// Warning 2102, logged by LoadDailyAsync and GetRatesForDateAsync when the daily table cannot
    /// be read; both then carry on as if it held no rows.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogDailyUnreadable =
        LoggerMessage.Define(LogLevel.Warning, new EventId(2102, nameof(NbpRatesService)),
            "Nie udało się odczytać tabeli nbp_fx_daily.");
    /// <summary>
    /// Every method creates and disposes its own context, so no tracked entities are shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional; when null, the catch blocks that log simply swallow the failure.
    /// </summary>
    private readonly ILogger<NbpRatesService>? _logger;
    /// <summary>
    /// Largest gap in days between consecutive daily fixings that still counts as covered, and how
    /// far before a requested start the daily reads reach, so the first requested day has an
    /// earlier fixing to fall back on.
    /// </summary>
    internal const int DailyLookbackDays = 10;
    /// <summary>
    /// Longest span, in days, that a single series request may cover; FetchHistoryAsync cuts longer
    /// ranges into chunks of this length.
    /// </summary>
    private const int NbpMaxRangeDays = 93;
    /// <summary>
    /// Keys look like "EUR:yyyyMMdd:yyyyMMdd"; TryAdd succeeds only for a key's first use, so each
    /// exact code and range is fetched at most once per instance, even when that fetch failed or
    /// returned nothing. The byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _historyAttempts = new(StringComparer.Ordinal);

    public NbpRatesService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IHttpClientFactory httpClientFactory,
        TimeProvider timeProvider,
        ILogger<NbpRatesService>? logger = null)
    {
        _dbContextFactory = dbContextFactory;
        _httpClientFactory = httpClientFactory;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Probes the cache table by reading at most one row; any exception at all, whether from a
    /// missing table or a failed connection, yields false.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            await context.NbpFxRates.AsNoTracking().Take(1).ToListAsync(cancellationToken);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the whole current cache ordered by code, or an empty list when the probe fails.
    /// </summary>
    public async Task<IReadOnlyList<NbpFxRateItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken)) return Array.Empty<NbpFxRateItem>();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rates = await context.NbpFxRates.AsNoTracking()
            .OrderBy(rate => rate.Code)
            .ToListAsync(cancellationToken);

        return rates.Select(MapItem).ToList();
    }

    /// <summary>
    /// Like GetAllAsync, but only rows flagged ShowInDictionary.
    /// </summary>
    public async Task<IReadOnlyList<NbpFxRateItem>> GetDictionaryAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken)) return Array.Empty<NbpFxRateItem>();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rates = await context.NbpFxRates.AsNoTracking()
            .Where(rate => rate.ShowInDictionary)
            .OrderBy(rate => rate.Code)
            .ToListAsync(cancellationToken);

        return rates.Select(MapItem).ToList();
    }

    /// <summary>
    /// The code is normalized first, so null or blank becomes PLN. It must be three characters long
    /// and already exist in the cache, and only RefreshAsync creates rows; otherwise it throws
    /// InvalidOperationException.
    /// </summary>
    public async Task SetShowInDictionaryAsync(string code, bool showInDictionary, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeCurrency(code);
        if (normalized.Length != 3) throw new InvalidOperationException("Nieprawidłowy kod waluty.");

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rate = await context.NbpFxRates.FirstOrDefaultAsync(r => r.Code == normalized, cancellationToken);
        if (rate is null) throw new InvalidOperationException($"Brak waluty {normalized} w cache NBP.");

        rate.ShowInDictionary = showInDictionary;
        // Stored as local wall-clock time with Kind Unspecified, the same convention RefreshAsync
        // uses for FetchedAt and UpdatedAt.
        rate.UpdatedAt = DateTime.SpecifyKind(_timeProvider.GetLocalNow().DateTime, DateTimeKind.Unspecified);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Same-currency requests only round and never touch the database. Otherwise rates come from
    /// GetRatesForDateAsync when a date is given, or from the current cache when it is not.
    /// Example: 100 EUR to USD with EUR Mid 4.30 and USD Mid 4.00 gives 430 PLN, then 107.5,
    /// returned as 107.50. If either non-PLN side has no usable rate, ToPln or FromPln throws.
    /// </summary>
    public async Task<ConvertedAmount> ConvertAmountAsync(
        decimal amount,
        string fromCurrency,
        string toCurrency,
        DateOnly? asOfDate = null,
        CancellationToken cancellationToken = default)
    {
        var from = NormalizeCurrency(fromCurrency);
        var to = NormalizeCurrency(toCurrency);
        var localNow = _timeProvider.GetLocalNow();
        var today = DateOnly.FromDateTime(localNow.DateTime);

        if (from == to)
        {
            var rounded = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
            return new ConvertedAmount(rounded, (asOfDate ?? today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        var rates = asOfDate.HasValue
            ? await GetRatesForDateAsync(asOfDate.Value, cancellationToken)
            : await GetAllAsync(cancellationToken);

        // Keys are uppercased and compared case-insensitively, matching the normalized from and to
        // codes.
        var byCode = rates.ToDictionary(r => r.Code.ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
        // The date reported is that of the non-PLN side; for a cross pair such as EUR to USD it is
        // the source currency's date.
        var quoted = from == "PLN" ? to : from;
        var rateDate = byCode.TryGetValue(quoted, out var quotedRate)
            ? quotedRate.EffectiveDate
            : (asOfDate ?? today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Rounding happens only once, on the final value, so the PLN intermediate keeps full
        // decimal precision.
        var result = FromPln(ToPln(amount, from, byCode), to, byCode);
        return new ConvertedAmount(Math.Round(result, 2, MidpointRounding.AwayFromZero), rateDate);
    }

    /// <summary>
    /// Builds the metadata from the row with the newest FetchedAt plus the row count; Refreshed is
    /// always false here. A missing table or an empty cache gives null fields and a count of 0.
    /// </summary>
    public async Task<NbpCacheMeta> GetCacheMetaAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken))
            return new NbpCacheMeta(null, null, null, null, 0, false);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Count and latest row come from two separate queries with no transaction between them.
        var count = await context.NbpFxRates.CountAsync(cancellationToken);
        var latest = await context.NbpFxRates.AsNoTracking()
            .OrderByDescending(r => r.FetchedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (latest is null)
            return new NbpCacheMeta(null, null, null, null, 0, false);

        return new NbpCacheMeta(
            latest.FetchedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            latest.EffectiveDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            latest.TableType,
            latest.TableNo,
            count,
            Refreshed: false);
    }

    /// <summary>
    /// Throws when the table is missing or either HTTP call fails. Both tables are downloaded
    /// before any database work, so a failed download leaves the cache as it was.
    /// </summary>
    public async Task<NbpCacheMeta> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken))
            throw new InvalidOperationException("Brak tabeli cache kursów NBP.");

        var tableA = await FetchRatesTableAsync("A", cancellationToken);
        var tableB = await FetchRatesTableAsync("B", cancellationToken);
        var localNow = _timeProvider.GetLocalNow();
        var fetchedAt = DateTime.SpecifyKind(localNow.DateTime, DateTimeKind.Unspecified);

        // Table B is processed after table A, so a code present in both ends up with B's values.
        var byCode = new Dictionary<string, NbpFxRate>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in new[] { tableA, tableB })
        {
            foreach (var r in table.Rates)
            {
                var code = (r.Code ?? string.Empty).Trim().ToUpperInvariant();
                // Skips codes that are not three characters after trimming and rates whose mid is
                // missing, zero or negative.
                if (code.Length != 3 || r.Mid is null or <= 0) continue;
                byCode[code] = new NbpFxRate
                {
                    Code = code,
                    CurrencyName = string.IsNullOrWhiteSpace(r.Currency) ? code : r.Currency.Trim(),
                    Units = 1,
                    Mid = r.Mid.Value,
                    TableType = table.Table,
                    TableNo = table.No,
                    EffectiveDate = ParseDate(table.EffectiveDate) ?? DateOnly.FromDateTime(localNow.DateTime),
                    FetchedAt = fetchedAt,
                    UpdatedAt = fetchedAt,
                    ShowInDictionary = NbpFxRatesSchema.IsDefaultDictionaryCode(code)
                };
            }
        }

        // PLN is written with Mid 1 on every refresh, so ToPln and FromPln can rely on it. Its
        // date and table number come from table A.
        byCode["PLN"] = new NbpFxRate
        {
            Code = "PLN",
            CurrencyName = "Polski złoty",
            Units = 1,
            Mid = 1m,
            TableType = "A",
            TableNo = tableA.No,
            EffectiveDate = ParseDate(tableA.EffectiveDate) ?? DateOnly.FromDateTime(localNow.DateTime),
            FetchedAt = fetchedAt,
            UpdatedAt = fetchedAt,
            ShowInDictionary = true
        };

        // Bieżące fixingi (bez PLN) trafiają także do historii dziennej.
        var dailyPoints = byCode.Values
            .Where(rate => rate.Code != "PLN")
            .Select(rate => new NbpFxDaily
            {
                Code = rate.Code,
                RateDate = rate.EffectiveDate,
                Mid = rate.Mid,
                TableType = rate.TableType,
                TableNo = rate.TableNo,
                EffectiveDate = rate.EffectiveDate,
                FetchedAt = fetchedAt,
                UpdatedAt = fetchedAt,
            })
            .ToList();

        // Both tables are written inside one transaction, committed only after SaveChangesAsync
        // succeeds.
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        foreach (var rate in byCode.Values)
        {
            // One lookup query per code. New codes are added whole, while existing rows are
            // updated field by field.
            var existing = await context.NbpFxRates.FirstOrDefaultAsync(r => r.Code == rate.Code, cancellationToken);
            if (existing is null)
            {
                context.NbpFxRates.Add(rate);
                continue;
            }

            // ShowInDictionary is left out on purpose, so a choice made through
            // SetShowInDictionaryAsync survives a refresh; the default from NbpFxRatesSchema
            // applies only to newly inserted codes.
            existing.CurrencyName = rate.CurrencyName;
            existing.Units = rate.Units;
            existing.Mid = rate.Mid;
            existing.TableType = rate.TableType;
            existing.TableNo = rate.TableNo;
            existing.EffectiveDate = rate.EffectiveDate;
            existing.FetchedAt = rate.FetchedAt;
            existing.UpdatedAt = rate.UpdatedAt;
        }

        // UpsertDailyAsync only stages changes on this context; the SaveChangesAsync below
        // persists them together with the rate rows.
        await UpsertDailyAsync(context, dailyPoints, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Read back after the commit through a fresh context, then marked as refreshed.
        var meta = await GetCacheMetaAsync(cancellationToken);
        return meta with { Refreshed = true };
    }

    /// <summary>
    /// Codes are normalized, and PLN, codes of the wrong length and duplicates are dropped; an
    /// empty list returns nothing without querying. The points returned span from the clamped start
    /// minus DailyLookbackDays up to the clamped end.
    /// </summary>
    public async Task<IReadOnlyList<NbpDailyRatePoint>> GetDailyRatesAsync(
        IReadOnlyCollection<string> codes,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken = default)
    {
        var wanted = codes.Select(NormalizeCurrency)
            .Where(code => code.Length == 3 && code != "PLN")
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (wanted.Count == 0 || !await IsSchemaReadyAsync(cancellationToken))
            return Array.Empty<NbpDailyRatePoint>();

        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        // A future end date is clamped to today, and a start after the end collapses the range to
        // that single day.
        var to = toDate > today ? today : toDate;
        var from = fromDate > to ? to : fromDate;
        var lookbackFrom = from.AddDays(-DailyLookbackDays);

        // Ranges the API has not yet been asked for are fetched only for codes whose stored points
        // fail CoversRange; the key is claimed before the fetch, so a failure is not retried for
        // that range.
        var rows = await LoadDailyAsync(wanted, lookbackFrom, to, cancellationToken);

        // Z API dociągane są tylko waluty, których zakresu nie pokrywa lokalny cache,
        // i każdy taki zakres co najwyżej raz w czasie życia procesu.
        var missing = wanted
            .Where(code => !CoversRange(rows, code, from, to))
            .Where(code => _historyAttempts.TryAdd(
                $"{code}:{lookbackFrom:yyyyMMdd}:{to:yyyyMMdd}", 0))
            .ToList();
        // Returns the first read unchanged when every code is covered or its range was already
        // attempted.
        if (missing.Count == 0) return rows;

        var fetchedAny = false;
        foreach (var code in missing)
        {
            // Each code is fetched and saved on its own: a failure is logged and skipped, while
            // cancellation still propagates because of the filter.
            try
            {
                var fetched = await FetchHistoryAsync(code, lookbackFrom, to, cancellationToken);
                if (fetched.Count == 0) continue;

                // A fresh context per code means the codes saved earlier stay saved even if a
                // later code fails.
                await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
                await UpsertDailyAsync(context, fetched, cancellationToken);
                await context.SaveChangesAsync(cancellationToken);
                fetchedAny = true;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                if (_logger is not null) LogHistoryFetchFailed(_logger, code, ex);
            }
        }

        // Re-reads only when something was actually written; otherwise the first read is still
        // current.
        return fetchedAny ? await LoadDailyAsync(wanted, lookbackFrom, to, cancellationToken) : rows;
    }

    /// <summary>
    /// Filters by code and inclusive date range in the database, then drops non-positive mids,
    /// uppercases codes and sorts by code and date. CoversRange depends on that date order. A read
    /// failure is logged and gives an empty list, which makes every code look uncovered.
    /// </summary>
    private async Task<List<NbpDailyRatePoint>> LoadDailyAsync(
        List<string> codes, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var projected = await context.NbpFxDailyRates.AsNoTracking()
                .Where(rate => codes.Contains(rate.Code) && rate.RateDate >= from && rate.RateDate <= to)
                .Select(rate => new { rate.Code, rate.RateDate, rate.Mid })
                .ToListAsync(cancellationToken);
            return projected
                .Select(row => (Code: row.Code, RateDate: row.RateDate, Mid: row.Mid))
                .Where(row => row.Mid > 0)
                .Select(row => new NbpDailyRatePoint(row.Code.ToUpperInvariant(), row.RateDate, row.Mid))
                .OrderBy(row => row.Code, StringComparer.Ordinal)
                .ThenBy(row => row.RateDate)
                .ToList();
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            if (_logger is not null) LogDailyUnreadable(_logger, ex);
            return new List<NbpDailyRatePoint>();
        }
    }

    /// <summary>
    /// Example with from on day 100, to on day 130 and fixings on days 98, 105, 112 and 125: the
    /// first date is not after from, but the 112 to 125 gap of 13 days exceeds 10, so the range is
    /// not covered. When the gaps pass, the last fixing must also lie within 10 days of to.
    /// </summary>
    private static bool CoversRange(
        IReadOnlyList<NbpDailyRatePoint> rows, string code, DateOnly from, DateOnly to)
    {
        var dates = rows.Where(row => row.Code == code).Select(row => row.RateDate).ToList();
        if (dates.Count == 0 || dates[0] > from) return false;
        for (var i = 1; i < dates.Count; i++)
            if (dates[i].DayNumber - dates[i - 1].DayNumber > DailyLookbackDays) return false;
        return to.DayNumber - dates[^1].DayNumber <= DailyLookbackDays;
    }

    /// <summary>
    /// Walks the range in 93-day chunks, each start through start plus 92 inclusive, then starts
    /// the next chunk 93 days later; a 200-day range needs chunks of 93, 93 and 14 days. The first
    /// chunk tries table A and then B; a 404 means "not here", and the first successful table is
    /// used for every later chunk. Any other error status throws.
    /// </summary>
    private async Task<List<NbpFxDaily>> FetchHistoryAsync(
        string code, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var http = _httpClientFactory.CreateClient("nbp");
        var fetchedAt = DateTime.SpecifyKind(_timeProvider.GetLocalNow().DateTime, DateTimeKind.Unspecified);
        var result = new List<NbpFxDaily>();
        string? tableType = null;
        var start = from;
        while (start <= to)
        {
            // Seria NBP ma limit 93 dni.
            var end = start.AddDays(NbpMaxRangeDays - 1);
            if (end > to) end = to;
            NbpSeriesDto? series = null;
            // Until a table has answered, every chunk tries both A and B; once one answers, only
            // that table is asked.
            foreach (var table in tableType is null
                         ? new[] { "A", "B" }
                         : new[] { tableType })
            {
                using var response = await http.GetAsync(
                    $"api/exchangerates/rates/{table}/{code}/{start:yyyy-MM-dd}/{end:yyyy-MM-dd}/?format=json",
                    cancellationToken);
                if (response.StatusCode == HttpStatusCode.NotFound) continue;
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"NBP API HTTP error: {(int)response.StatusCode}");
                series = await response.Content.ReadFromJsonAsync<NbpSeriesDto>(cancellationToken);
                tableType = table;
                break;
            }

            // A chunk where every attempt returned 404 leaves series null and adds no points.
            foreach (var r in series?.Rates ?? new List<NbpSeriesRateDto>())
            {
                var date = ParseDate(r.EffectiveDate);
                // Skips points with a date not in yyyy-MM-dd form or a missing, zero or negative
                // mid.
                if (date is null || r.Mid is null or <= 0) continue;
                result.Add(new NbpFxDaily
                {
                    Code = code,
                    RateDate = date.Value,
                    Mid = r.Mid.Value,
                    TableType = tableType ?? "A",
                    TableNo = r.No ?? string.Empty,
                    EffectiveDate = date.Value,
                    FetchedAt = fetchedAt,
                    UpdatedAt = fetchedAt
                });
            }
            start = start.AddDays(NbpMaxRangeDays);
        }
        return result;
    }

    /// <summary>
    /// For each code, one query loads the stored rows on the incoming dates, keyed by date.
    /// Existing rows get new values while their original FetchedAt is kept; other points are added.
    /// Among incoming points sharing a date, only the first is used. Nothing is saved here; the
    /// caller calls SaveChangesAsync.
    /// </summary>
    private static async Task UpsertDailyAsync(
        BranotoDbContext context, IReadOnlyList<NbpFxDaily> rates, CancellationToken cancellationToken)
    {
        foreach (var group in rates.GroupBy(rate => rate.Code))
        {
            var dates = group.Select(rate => rate.RateDate).ToList();
            var existingByDate = await context.NbpFxDailyRates
                .Where(row => row.Code == group.Key && dates.Contains(row.RateDate))
                .ToDictionaryAsync(row => row.RateDate, cancellationToken);
            foreach (var incoming in group.DistinctBy(rate => rate.RateDate))
            {
                if (existingByDate.TryGetValue(incoming.RateDate, out var existing))
                {
                    existing.Mid = incoming.Mid;
                    existing.TableType = incoming.TableType;
                    existing.TableNo = incoming.TableNo;
                    existing.EffectiveDate = incoming.EffectiveDate;
                    existing.UpdatedAt = incoming.UpdatedAt;
                }
                else
                {
                    context.NbpFxDailyRates.Add(incoming);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes when forced, when the cache is empty or when the newest FetchedAt is at least
    /// maxAgeSeconds old. Example: newest fetch at 10:00 and a local time of 11:00 with the default
    /// 3600 gives exactly 3600 seconds, so it refreshes. Otherwise it returns the current metadata.
    /// It throws when the table is missing.
    /// </summary>
    public async Task<NbpCacheMeta> RefreshIfStaleAsync(
        int maxAgeSeconds = 3600,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken))
            throw new InvalidOperationException("Brak tabeli cache kursów NBP.");

        var needsRefresh = force;
        if (!needsRefresh)
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var latest = await context.NbpFxRates.AsNoTracking().MaxAsync(r => (DateTime?)r.FetchedAt, cancellationToken);
            if (latest is null)
            {
                needsRefresh = true;
            }
            else
            {
                var localNow = _timeProvider.GetLocalNow().DateTime;
                needsRefresh = (localNow - latest.Value).TotalSeconds >= maxAgeSeconds;
            }
        }

        return needsRefresh ? await RefreshAsync(cancellationToken) : await GetCacheMetaAsync(cancellationToken);
    }

    /// <summary>
    /// For each code, takes the latest daily fixing between the date minus DailyLookbackDays and
    /// the date itself. Such items use the code as the currency name and have ShowInDictionary
    /// false. Codes with no fixing in that window, PLN included, are then taken from the current
    /// cache through TryAdd, so daily values are never overwritten.
    /// </summary>
    private async Task<IReadOnlyList<NbpFxRateItem>> GetRatesForDateAsync(DateOnly date, CancellationToken cancellationToken)
    {
        var byCode = new Dictionary<string, NbpFxRateItem>(StringComparer.OrdinalIgnoreCase);
        var lookbackFrom = date.AddDays(-DailyLookbackDays);

        // Fixingi dzienne (tabela nbp_fx_daily) mają pierwszeństwo tam, gdzie pokrywają datę.
        await using (var dailyContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            List<NbpFxDaily> daily;
            try
            {
                daily = await dailyContext.NbpFxDailyRates.AsNoTracking()
                    .Where(rate => rate.RateDate >= lookbackFrom && rate.RateDate <= date)
                    .ToListAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                if (_logger is not null) LogDailyUnreadable(_logger, ex);
                daily = new List<NbpFxDaily>();
            }

            // MaxBy on a non-empty group never returns null.
            foreach (var rate in daily
                         .Where(row => row.Mid > 0)
                         .GroupBy(row => row.Code.ToUpperInvariant())
                         .Select(group => group.MaxBy(row => row.RateDate)!))
            {
                var code = rate.Code.ToUpperInvariant();
                byCode[code] = new NbpFxRateItem(code, code, 1, rate.Mid, rate.TableType, rate.TableNo,
                    rate.EffectiveDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    rate.FetchedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ShowInDictionary: false);
            }
        }

        // Aktualny cache uzupełnia waluty bez fixingu dziennego w oknie (w tym PLN).
        var latest = await GetAllAsync(cancellationToken);
        foreach (var rate in latest) byCode.TryAdd(rate.Code, rate);

        return byCode.Values.ToList();
    }

    /// <summary>
    /// The endpoint returns a JSON array of tables and only the first one is used; a null or empty
    /// array throws. Missing fields default to the requested table type, empty strings or an empty
    /// rate list.
    /// </summary>
    private async Task<NbpTableResponse> FetchRatesTableAsync(string tableType, CancellationToken cancellationToken)
    {
        var httpClient = _httpClientFactory.CreateClient("nbp");
        using var response = await httpClient.GetAsync($"api/exchangerates/tables/{tableType}/?format=json", cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"NBP API HTTP error: {(int)response.StatusCode}");

        var tables = await response.Content.ReadFromJsonAsync<List<NbpTableDto>>(cancellationToken);
        var table = tables?.FirstOrDefault() ?? throw new InvalidOperationException("Nieoczekiwana odpowiedź NBP.");
        return new NbpTableResponse(
            string.IsNullOrWhiteSpace(table.Table) ? tableType : table.Table,
            table.No ?? string.Empty,
            table.EffectiveDate ?? string.Empty,
            table.Rates ?? new List<NbpRateDto>());
    }

    /// <summary>
    /// Mid is the PLN price of one unit, so converting to PLN multiplies: 50 USD at Mid 4.00 gives
    /// 200 PLN. A missing or non-positive rate throws.
    /// </summary>
    private static decimal ToPln(decimal value, string code, Dictionary<string, NbpFxRateItem> rates)
    {
        if (code == "PLN") return value;
        if (!rates.TryGetValue(code, out var rate) || rate.Mid <= 0)
            throw new InvalidOperationException($"Brak kursu NBP dla {code}");
        return value * rate.Mid;
    }

    /// <summary>
    /// Converting out of PLN divides: 200 PLN at Mid 4.30 gives about 46.5116, which the caller
    /// rounds to 46.51.
    /// </summary>
    private static decimal FromPln(decimal value, string code, Dictionary<string, NbpFxRateItem> rates)
    {
        if (code == "PLN") return value;
        if (!rates.TryGetValue(code, out var rate) || rate.Mid <= 0)
            throw new InvalidOperationException($"Brak kursu NBP dla {code}");
        return value / rate.Mid;
    }

    /// <summary>
    /// Codes are uppercased and dates formatted with the invariant culture, in the same formats
    /// GetRatesForDateAsync produces.
    /// </summary>
    private static NbpFxRateItem MapItem(NbpFxRate rate) => new(
        rate.Code.ToUpperInvariant(),
        rate.CurrencyName,
        rate.Units,
        rate.Mid,
        rate.TableType,
        rate.TableNo,
        rate.EffectiveDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        rate.FetchedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        rate.ShowInDictionary);

    /// <summary>
    /// Trims and uppercases, so " eur " becomes "EUR", while null or whitespace becomes PLN. Length
    /// is not checked here, so callers check it themselves.
    /// </summary>
    private static string NormalizeCurrency(string? currency)
    {
        var code = (currency ?? "PLN").Trim().ToUpperInvariant();
        return string.IsNullOrEmpty(code) ? "PLN" : code;
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form and returns null for null or any other text.
    /// </summary>
    private static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// One downloaded table with every field non-null, as built by FetchRatesTableAsync.
    /// </summary>
    private sealed record NbpTableResponse(string Table, string No, string EffectiveDate, IReadOnlyList<NbpRateDto> Rates);

    /// <summary>
    /// One element of the JSON array returned by the tables endpoint.
    /// </summary>
    private sealed class NbpTableDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("table")] public string Table { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("no")] public string No { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("effectiveDate")] public string EffectiveDate { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("rates")] public List<NbpRateDto>? Rates { get; set; }
    }

    /// <summary>
    /// Response body of the per-currency series endpoint; only Rates is read.
    /// </summary>
    private sealed class NbpSeriesDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("table")] public string Table { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("rates")] public List<NbpSeriesRateDto>? Rates { get; set; }
    }

    /// <summary>
    /// One daily point in a series; a missing mid stays null and the point is skipped.
    /// </summary>
    private sealed class NbpSeriesRateDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("no")] public string No { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("effectiveDate")] public string EffectiveDate { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("mid")] public decimal? Mid { get; set; }
    }

    /// <summary>
    /// One currency entry in a table; a null Mid leads RefreshAsync to skip it.
    /// </summary>
    private sealed class NbpRateDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("currency")] public string Currency { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("mid")] public decimal? Mid { get; set; }
    }
}
