/*
 * Syncs the configured exchange's symbol list into GPW_MAIN company rows and their point-in-time
 * listing rows, but only after the license gate check. SyncMainMarketAsync fetches the symbols and
 * drops index entries, symbols from other exchanges and MISSING-quality items. New tickers become
 * companies with an open or closed listing; known tickers are updated and have their open listing
 * added, widened or closed. Previously active tickers absent from the feed leave the active
 * universe, and a per-exchange watermark records the run time. All of this is committed in one
 * final SaveChangesAsync, except new companies, which are saved as they are found;
 * CountActiveUniverseAsync reads the resulting active count.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Configuration;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// Universe sync: seed main-market listings from the market data feed's exchange symbol list.
/// Survivorship controls status is partial.
/// </summary>
internal sealed class AlphaUniverseService : IAlphaUniverseService
{
    /// <summary>
    /// Reported in both results as the survivorship status, because tickers missing from the feed
    /// only lose IsActiveUniverse while their listing rows stay open.
    /// </summary>
    public const string SurvivorshipControlsPartial = "partial";
    /// <summary>
    /// FeedName under which UpsertWatermarkAsync stores the last sync time, with one row per
    /// exchange ScopeKey.
    /// </summary>
    public const string WatermarkFeed = "universe_sync";
    /// <summary>
    /// ListedFrom used for active listings whose real start the feed does not give; open SUSPECT
    /// listings that start later are moved back to it.
    /// </summary>
    public static readonly DateOnly UnknownListedFrom = new(1990, 1, 1);

    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IMarketDataFeed _marketDataFeed;
    private readonly AlphaDataOptions _options;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaUniverseService(
        IAlphaLicenseGate licenseGate,
        IMarketDataFeed marketDataFeed,
        IOptions<AlphaDataOptions> options,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _marketDataFeed = marketDataFeed;
        _dbContextFactory = dbContextFactory;
        // Options are read once at construction and reused for every sync.
        _options = options.Value;
    }

    public async Task<AlphaUniverseSyncResult> SyncMainMarketAsync(CancellationToken cancellationToken = default)
    {
        // Called before any feed or database work.
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);

        // A blank ExchangeCode falls back to "WAR"; otherwise it is trimmed and upper-cased, e.g.
        // " war " becomes "WAR". The result is both the watermark ScopeKey and the extra code
        // accepted by IsMainMarketExchange.
        var exchange = string.IsNullOrWhiteSpace(_options.ExchangeCode) ? "WAR" : _options.ExchangeCode.Trim().ToUpperInvariant();
        var feedResult = await _marketDataFeed.ListExchangeSymbolsAsync(exchange, cancellationToken);
        // An empty feed returns zero counts before any DbContext is opened, so no company is
        // deactivated and the watermark does not advance; the feed's own message is used when
        // present.
        if (feedResult.Items.Count == 0)
        {
            return new AlphaUniverseSyncResult(
                0,
                0,
                0,
                0,
                SurvivorshipControlsPartial,
                _marketDataFeed.ProviderName,
                feedResult.Meta.Quality,
                feedResult.Meta.Message ?? "Brak symboli z feedu.");
        }

        // One context serves the whole sync, so the tracked companies in existing are persisted by
        // its SaveChangesAsync calls.
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTime.UtcNow;
        var today = DateOnly.FromDateTime(now);
        // Loads every GPW_MAIN company keyed by ticker, case-insensitively; ToDictionaryAsync
        // throws if two stored tickers differ only by case.
        var existing = await context.Companies
            .Where(x => x.Exchange == "GPW_MAIN")
            .ToDictionaryAsync(x => x.Ticker, StringComparer.OrdinalIgnoreCase, cancellationToken);

        var upserted = 0;
        var openListings = 0;
        var closedListings = 0;
        var skipped = 0;
        // Uses the same comparer as existing, so the later deactivation pass matches tickers
        // regardless of the feed's casing.
        var seenTickers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var symbol in feedResult.Items)
        {
            if (string.Equals(symbol.Ticker, "WIG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(symbol.Exchange, "GPW_INDEX", StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }

            if (!IsMainMarketExchange(symbol.Exchange, exchange))
            {
                skipped++;
                continue;
            }

            // Ordinal, case-sensitive match on the label that DataQualityGate.Missing writes;
            // SUSPECT symbols still pass.
            if (string.Equals(symbol.Meta.Quality, "MISSING", StringComparison.Ordinal))
            {
                skipped++;
                continue;
            }

            seenTickers.Add(symbol.Ticker);
            // Any ListingStatus other than ACTIVE (case-insensitive), null included, is treated as
            // delisted.
            var isActive = string.Equals(symbol.ListingStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase);

            if (!existing.TryGetValue(symbol.Ticker, out var company))
            {
                company = new AlphaCompany
                {
                    Ticker = symbol.Ticker,
                    Isin = symbol.Isin,
                    Name = symbol.Name,
                    Exchange = "GPW_MAIN",
                    Currency = symbol.Currency,
                    EodhdSymbol = symbol.EodhdSymbol,
                    ListingStatus = isActive ? "ACTIVE" : "DELISTED",
                    IsActiveUniverse = isActive,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                context.Companies.Add(company);
                // Saved on its own so the listing row below is built after company.Id has been
                // through a save.
                await context.SaveChangesAsync(cancellationToken);
                // Registers the new company so a repeat of the ticker later in the same feed takes
                // the update path.
                existing[symbol.Ticker] = company;

                // Active new companies open at UnknownListedFrom with no end date; inactive ones
                // get a row with ListedFrom and ListedTo both set to today. Both get SUSPECT
                // quality at 0.5 confidence.
                context.ListingsPit.Add(new AlphaListingPit
                {
                    CompanyId = company.Id,
                    ListedFrom = isActive ? UnknownListedFrom : today,
                    ListedTo = isActive ? null : today,
                    Status = isActive ? "LISTED" : "DELISTED",
                    Source = _marketDataFeed.ProviderName,
                    IngestedAt = now,
                    Quality = "SUSPECT",
                    Confidence = 0.5
                });

                if (isActive)
                {
                    openListings++;
                }
                else
                {
                    closedListings++;
                }

                upserted++;
                continue;
            }

            // A null ISIN or EodhdSymbol keeps the stored value, whereas Name and Currency are
            // overwritten even when the feed sends null.
            company.Isin = symbol.Isin ?? company.Isin;
            company.Name = symbol.Name;
            company.EodhdSymbol = symbol.EodhdSymbol ?? company.EodhdSymbol;
            company.Currency = symbol.Currency;
            company.ListingStatus = isActive ? "ACTIVE" : "DELISTED";
            company.IsActiveUniverse = isActive;
            company.UpdatedAt = now;
            // Counted for every known ticker that passes the filters, even when no field changed.
            upserted++;

            // Takes the open listing (ListedTo null) with the latest ListedFrom. This database
            // query does not see listing rows added earlier in this run but not yet saved.
            var openListing = await context.ListingsPit
                .Where(x => x.CompanyId == company.Id && x.ListedTo == null)
                .OrderByDescending(x => x.ListedFrom)
                .FirstOrDefaultAsync(cancellationToken);

            if (isActive)
            {
                // An active ticker with no open listing, for example one closed in an earlier run,
                // gets a new row starting at UnknownListedFrom rather than today.
                if (openListing is null)
                {
                    context.ListingsPit.Add(new AlphaListingPit
                    {
                        CompanyId = company.Id,
                        ListedFrom = UnknownListedFrom,
                        Status = "LISTED",
                        Source = _marketDataFeed.ProviderName,
                        IngestedAt = now,
                        Quality = "SUSPECT",
                        Confidence = 0.5
                    });
                    openListings++;
                }
                else if (string.Equals(openListing.Quality, "SUSPECT", StringComparison.OrdinalIgnoreCase)
                         && openListing.ListedFrom > UnknownListedFrom)
                {
                    openListing.ListedFrom = UnknownListedFrom;
                    openListing.IngestedAt = now;
                }
            }
            else if (openListing is not null)
            {
                openListing.ListedTo = today;
                openListing.Status = "DELISTED";
                openListing.IngestedAt = now;
                closedListings++;
            }
        }

        // Tickers seen before but absent from feed → drop from active universe (survivorship partial)
        foreach (var company in existing.Values)
        {
            // Companies already inactive are skipped, so UpdatedAt changes only for those dropped
            // in this run.
            if (seenTickers.Contains(company.Ticker) || !company.IsActiveUniverse)
            {
                continue;
            }

            company.IsActiveUniverse = false;
            company.UpdatedAt = now;
        }

        // The watermark is staged into the same final save as every update, so it advances only if
        // that save succeeds.
        await UpsertWatermarkAsync(context, exchange, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        // Combines the counters, the survivorship status and the UnknownListedFrom date with the
        // feed's message; Trim removes the trailing space left when that message is null.
        var message = $"Sync {exchange} via {_marketDataFeed.ProviderName}: upserted={upserted}, " +
                      $"open_listings={openListings}, closed_listings={closedListings}, skipped={skipped}. " +
                      $"survivorship_controls={SurvivorshipControlsPartial} " +
                      $"(listed_from nieznane IPO = {UnknownListedFrom:yyyy-MM-dd}, partial survivorship). " +
                      (feedResult.Meta.Message ?? string.Empty);

        return new AlphaUniverseSyncResult(
            upserted,
            openListings,
            closedListings,
            skipped,
            SurvivorshipControlsPartial,
            _marketDataFeed.ProviderName,
            feedResult.Meta.Quality,
            message.Trim());
    }

    /// <summary>
    /// Uses a fresh context, so changes a running sync has not yet saved are not counted.
    /// </summary>
    public async Task<int> CountActiveUniverseAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.Companies
            .Where(x => x.Exchange == "GPW_MAIN" && x.IsActiveUniverse)
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Updates the row for WatermarkFeed and the exchange, or adds one if absent; it only stages
    /// changes and relies on the caller's SaveChangesAsync.
    /// </summary>
    private static async Task UpsertWatermarkAsync(
        AlphaDbContext context,
        string exchange,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var watermark = await context.IngestWatermarks
            .FirstOrDefaultAsync(x => x.FeedName == WatermarkFeed && x.ScopeKey == exchange, cancellationToken);

        // Round-trip "O" format in invariant culture; a UTC DateTime renders with a trailing Z.
        var value = now.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        if (watermark is null)
        {
            context.IngestWatermarks.Add(new AlphaIngestWatermark
            {
                FeedName = WatermarkFeed,
                ScopeKey = exchange,
                Watermark = value,
                UpdatedAt = now
            });

            return;
        }

        watermark.Watermark = value;
        watermark.UpdatedAt = now;
    }

    /// <summary>
    /// A symbol belongs to the main market if its exchange is GPW_MAIN, WAR or the configured code,
    /// compared case-insensitively; a blank exchange is rejected.
    /// </summary>
    private static bool IsMainMarketExchange(string symbolExchange, string configuredExchange)
    {
        if (string.IsNullOrWhiteSpace(symbolExchange))
        {
            return false;
        }

        return string.Equals(symbolExchange, "GPW_MAIN", StringComparison.OrdinalIgnoreCase)
               || string.Equals(symbolExchange, "WAR", StringComparison.OrdinalIgnoreCase)
               || string.Equals(symbolExchange, configuredExchange, StringComparison.OrdinalIgnoreCase);
    }
}
