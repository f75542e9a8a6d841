/*
 * Pulls daily OHLCV bars from the injected feed for each active GPW_MAIN company plus the WIG
 * index and writes them to the Alpha database. IngestActiveUniverseAndWigAsync drives the loop.
 * For each company it resolves a feed symbol and takes the start date from an explicit argument or
 * from the stored per-symbol watermark. It then fetches bars, upserts them and advances the
 * watermark. One context from the factory is shared with the helpers during a run, so a single
 * SaveChangesAsync per company commits that company's bars and watermark together. Interval1d is
 * also read by the Monte Carlo calibration.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaMarketDataService : IAlphaMarketDataService
{
    /// <summary>
    /// Interval tag written on and filtered by every bar row, and the Monte Carlo service reads
    /// bars by this same value, so changing it hides existing rows from both.
    /// </summary>
    public const string Interval1d = "1d";
    /// <summary>
    /// Feed name under which per-symbol watermarks are stored, so the lookup and the write must use
    /// the same key.
    /// </summary>
    public const string WatermarkFeed = "ohlcv";
    /// <summary>
    /// Default look-back of 730 calendar days, used when a symbol has no usable watermark.
    /// </summary>
    public const int DefaultHistoryCalendarDays = 365 * 2;
    /// <summary>
    /// Time of day, 17:00 UTC, treated as the moment a daily bar becomes available.
    /// </summary>
    public static readonly TimeOnly SessionEodUtc = new(17, 0);

    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IMarketDataFeed _marketDataFeed;
    private readonly IDataQualityGate _qualityGate;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaMarketDataService(
        IAlphaLicenseGate licenseGate,
        IMarketDataFeed marketDataFeed,
        IDataQualityGate qualityGate,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _marketDataFeed = marketDataFeed;
        _qualityGate = qualityGate;
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// The license gate runs before any database work. Companies are ordered by exchange, then
    /// ticker, so the processing order and the first five messages are deterministic. Per-company
    /// problems are counted rather than thrown, so only cancellation or an exception from the gate,
    /// the feed or the database stops the run.
    /// </summary>
    public async Task<AlphaOhlcvIngestResult> IngestActiveUniverseAndWigAsync(
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var companies = await context.Companies
            .Where(x => (x.Exchange == "GPW_MAIN" && x.IsActiveUniverse) || (x.Ticker == "WIG" && x.Exchange == "GPW_INDEX"))
            .OrderBy(x => x.Exchange)
            .ThenBy(x => x.Ticker)
            .ToListAsync(cancellationToken);

        // An empty universe returns all-zero counts with quality MISSING without calling the feed.
        if (companies.Count == 0)
        {
            return new AlphaOhlcvIngestResult(0, 0, 0, 0, _marketDataFeed.ProviderName, "MISSING", "Brak spółek do ingestu — najpierw zsynchronizuj universe.");
        }

        // Without toDate the range ends at today's UTC date, and that same end date applies to
        // every company.
        var to = toDate ?? DateOnly.FromDateTime(DateTime.UtcNow.Date);
        var companiesProcessed = 0;
        var barsUpserted = 0;
        var barsSkipped = 0;
        var symbolsFailed = 0;
        var messages = new List<string>();

        foreach (var company in companies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A company with no symbol, other than the WIG fallback, counts as failed but not as
            // processed, which shifts the quality verdict below.
            var symbol = ResolveEodhdSymbol(company);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                symbolsFailed++;
                messages.Add($"{company.Ticker}: brak eodhd_symbol.");
                continue;
            }

            // An explicit fromDate overrides the watermark for every company and forces a
            // re-fetch. Otherwise each symbol resumes the day after its last stored bar.
            var from = fromDate ?? await ResolveFromDateAsync(context, symbol, to, cancellationToken);
            // When the watermark already reaches the end date, nothing is fetched: the company
            // counts as processed and the skipped counter rises by one.
            if (from > to)
            {
                barsSkipped++;
                companiesProcessed++;
                continue;
            }

            var feed = await _marketDataFeed.GetDailyBarsAsync(symbol, from, to, cancellationToken);
            // An empty response counts as a failure only when the feed marks it MISSING. Any other
            // empty result just counts as processed.
            if (feed.Items.Count == 0)
            {
                if (string.Equals(feed.Meta.Quality, "MISSING", StringComparison.Ordinal))
                {
                    symbolsFailed++;
                    messages.Add($"{symbol}: {feed.Meta.Message ?? "MISSING"}");
                }

                companiesProcessed++;
                continue;
            }

            var upserted = await UpsertBarsAsync(context, company.Id, feed.Items, cancellationToken);
            barsUpserted += upserted;
            barsSkipped += Math.Max(0, feed.Items.Count - upserted);

            // The watermark takes the newest date actually returned, not the requested end date,
            // so a lagging feed resumes from its last delivered bar on the next run.
            var lastBar = feed.Items.Max(x => x.BarDate);
            await UpsertWatermarkAsync(context, symbol, lastBar, cancellationToken);
            // Saving per company means that a later failure or cancellation leaves earlier
            // companies saved, with their watermarks advanced.
            await context.SaveChangesAsync(cancellationToken);
            companiesProcessed++;
        }

        // With no failures the verdict is OK. With some failures and more processed than failed it
        // is SUSPECT, otherwise MISSING. Example: 10 companies, 2 of them without a symbol and 8
        // fetched, gives processed 8 and failed 2, so SUSPECT.
        var quality = symbolsFailed == 0
            ? "OK"
            : companiesProcessed > symbolsFailed
                ? "SUSPECT"
                : "MISSING";

        // Only the first five per-symbol messages are appended. Trim drops the trailing space left
        // when there are none.
        var message = $"OHLCV ingest via {_marketDataFeed.ProviderName}: companies={companiesProcessed}, "
            + $"bars_upserted={barsUpserted}, failed={symbolsFailed}. "
            + string.Join(' ', messages.Take(5));

        return new AlphaOhlcvIngestResult(
            companiesProcessed,
            barsUpserted,
            barsSkipped,
            symbolsFailed,
            _marketDataFeed.ProviderName,
            quality,
            message.Trim());
    }

    /// <summary>
    /// Counts stored daily bars across all sources for an exact ticker and exchange. An unknown
    /// company yields 0 rather than an error, and no license check is made.
    /// </summary>
    public async Task<int> CountBarsAsync(string ticker, string exchange, CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var companyId = await context.Companies
            .Where(x => x.Ticker == ticker && x.Exchange == exchange)
            .Select(x => (long?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (companyId is null)
        {
            return 0;
        }

        return await context.OhlcvBars
            .CountAsync(x => x.CompanyId == companyId && x.Interval == Interval1d, cancellationToken);
    }

    /// <summary>
    /// Maps a bar date to 17:00 on that day with Kind set to Utc, so later comparisons and storage
    /// treat it as UTC.
    /// </summary>
    public static DateTime ToSessionEodUtc(DateOnly barDate) =>
        DateTime.SpecifyKind(barDate.ToDateTime(SessionEodUtc), DateTimeKind.Utc);

    /// <summary>
    /// Returns the number of bars passed in, each of which is either updated in place or added.
    /// Nothing is saved here, because the caller's SaveChangesAsync does that.
    /// </summary>
    private async Task<int> UpsertBarsAsync(
        AlphaDbContext context,
        long companyId,
        IReadOnlyList<AlphaDailyBar> bars,
        CancellationToken cancellationToken)
    {
        var source = _marketDataFeed.ProviderName;
        // Existing rows for all bar dates are loaded in one query, matched on company, interval
        // and source. A row for the same date from another provider is left alone, and a new row
        // is added beside it.
        var dates = bars.Select(x => x.BarDate).Distinct().ToList();
        var existing = await context.OhlcvBars
            .Where(x => x.CompanyId == companyId
                && x.Interval == Interval1d
                && x.Source == source
                && dates.Contains(x.BarDate))
            .ToDictionaryAsync(x => x.BarDate, cancellationToken);

        // One timestamp serves as the ingest time for every bar in the batch.
        var now = DateTime.UtcNow;
        var upserted = 0;

        foreach (var bar in bars)
        {
            // Availability defaults to 17:00 UTC on the bar date. A reported time is kept only
            // when it falls on the bar date at or after 17:00; any other time falls back to the
            // default. Example: 19:30 on the same day stays 19:30, while 09:00 becomes 17:00.
            var availableAt = ToSessionEodUtc(bar.BarDate);
            if (bar.AvailableAtUtc > availableAt.AddHours(12))
            {
                availableAt = ToSessionEodUtc(bar.BarDate);
            }
            else if (DateOnly.FromDateTime(bar.AvailableAtUtc) == bar.BarDate && bar.AvailableAtUtc >= availableAt && bar.AvailableAtUtc <= availableAt.AddHours(12))
            {
                availableAt = DateTime.SpecifyKind(bar.AvailableAtUtc, DateTimeKind.Utc);
            }

            var barWithAvailability = bar with { AvailableAtUtc = availableAt };
            // The quality gate sees the adjusted availability, and its verdict and confidence are
            // stored on the row.
            var quality = _qualityGate.EvaluateDailyBar(barWithAvailability, source);
            // An existing row keeps its identity, company, date, interval and source. Its price,
            // volume, availability, ingest time and quality fields are overwritten.
            if (existing.TryGetValue(bar.BarDate, out var row))
            {
                row.Open = bar.Open;
                row.High = bar.High;
                row.Low = bar.Low;
                row.Close = bar.Close;
                row.AdjClose = bar.AdjClose;
                row.Volume = bar.Volume;
                row.Turnover = bar.Turnover;
                row.AvailableAt = availableAt;
                row.IngestedAt = now;
                row.Quality = quality.Quality;
                row.Confidence = quality.Confidence;
            }
            else
            {
                context.OhlcvBars.Add(new AlphaOhlcvBar
                {
                    CompanyId = companyId,
                    BarDate = bar.BarDate,
                    Interval = Interval1d,
                    Open = bar.Open,
                    High = bar.High,
                    Low = bar.Low,
                    Close = bar.Close,
                    AdjClose = bar.AdjClose,
                    Volume = bar.Volume,
                    Turnover = bar.Turnover,
                    AvailableAt = availableAt,
                    Source = source,
                    IngestedAt = now,
                    Quality = quality.Quality,
                    Confidence = quality.Confidence
                });
            }

            upserted++;
        }

        return upserted;
    }

    /// <summary>
    /// The query is read-only, so it uses no tracking. Parsing uses the invariant culture to match
    /// the yyyy-MM-dd text that UpsertWatermarkAsync writes, and unparsable text falls back as if
    /// no row existed.
    /// </summary>
    private static async Task<DateOnly> ResolveFromDateAsync(
        AlphaDbContext context,
        string eodhdSymbol,
        DateOnly toDate,
        CancellationToken cancellationToken)
    {
        var watermark = await context.IngestWatermarks
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.FeedName == WatermarkFeed && x.ScopeKey == eodhdSymbol,
                cancellationToken);

        if (watermark is not null
            && DateOnly.TryParse(watermark.Watermark, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var last))
        {
            return last.AddDays(1);
        }

        return toDate.AddDays(-DefaultHistoryCalendarDays);
    }

    private static async Task UpsertWatermarkAsync(
        AlphaDbContext context,
        string eodhdSymbol,
        DateOnly lastBarDate,
        CancellationToken cancellationToken)
    {
        // The lookup is tracked, so an existing watermark is modified in place and saved together
        // with the company's bars.
        var watermark = await context.IngestWatermarks
            .FirstOrDefaultAsync(
                x => x.FeedName == WatermarkFeed && x.ScopeKey == eodhdSymbol,
                cancellationToken);

        var text = lastBarDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var now = DateTime.UtcNow;

        if (watermark is null)
        {
            context.IngestWatermarks.Add(new AlphaIngestWatermark
            {
                FeedName = WatermarkFeed,
                ScopeKey = eodhdSymbol,
                Watermark = text,
                UpdatedAt = now
            });
        }
        else
        {
            watermark.Watermark = text;
            watermark.UpdatedAt = now;
        }
    }

    /// <summary>
    /// A stored symbol is trimmed and upper-cased. Only the WIG index row has a fixed fallback; any
    /// other company without a symbol gets null.
    /// </summary>
    private static string? ResolveEodhdSymbol(AlphaCompany company)
    {
        if (!string.IsNullOrWhiteSpace(company.EodhdSymbol))
        {
            return company.EodhdSymbol.Trim().ToUpperInvariant();
        }

        if (string.Equals(company.Ticker, "WIG", StringComparison.OrdinalIgnoreCase)
            && string.Equals(company.Exchange, "GPW_INDEX", StringComparison.OrdinalIgnoreCase))
        {
            return "WIG.INDX";
        }

        return null;
    }
}
