/*
 * Decides which GPW main-market companies pass a stored universe filter, and reads and edits those
 * filter records. A pure rule function checks one company against one filter and returns the first
 * rejection code it meets. The service passes the license gate and opens a fresh context on each
 * call. It resolves the filter, loads the companies and applies the rule to each of them. Lookup
 * of the default filter, listing, update and a pass count are built on the same records, and the
 * count reuses the full evaluation.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

// Filtr operuje wyłącznie na GPW MAIN; spółki spoza MAIN są odrzucane. Filtry aktywne: MinMarketCap,
// MinFreeFloat, MinAvgTurnover (20 dni), ExcludeIlliquid.
internal static class AlphaUniverseFilterRules
{
    /// <summary>
    /// Checks run in a fixed order and return at the first failure, so a rejected company carries
    /// exactly one reason. A null threshold on the filter disables its check, but a set threshold
    /// with a missing company metric rejects instead of passing.
    /// </summary>
    public static (bool Passed, string? Rejection) Evaluate(AlphaCompany company, AlphaUniverseFilter filter)
    {
        if (!string.Equals(company.Exchange, "GPW_MAIN", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "exchange_not_main");
        }

        if (!company.IsActiveUniverse)
        {
            return (false, "not_active_universe");
        }

        if (filter.MinMarketCap is { } minMarketCap)
        {
            if (company.MarketCap is not { } mkt)
            {
                return (false, "missing_market_cap");
            }

            if (mkt < minMarketCap)
            {
                return (false, "below_min_market_cap");
            }
        }

        if (filter.MinFreeFloat is { } minFf)
        {
            if (company.FreeFloat is not { } ff)
            {
                return (false, "missing_free_float");
            }

            if (ff < minFf)
            {
                return (false, "below_min_free_float");
            }
        }

        if (filter.MinAvgTurnover is { } minAvg)
        {
            if (company.AvgTurnover20d is not { } avg)
            {
                return (false, "missing_avg_turnover");
            }

            if (avg < minAvg)
            {
                return (false, "below_min_avg_turnover");
            }
        }

        // Example: turnover null, volume 0 and no MinAvgTurnover gives illiquid_zero_volume. If
        // MinAvgTurnover were set, that company would already have failed with
        // missing_avg_turnover, so the second branch only matters when turnover has no threshold.
        if (filter.ExcludeIlliquid)
        {
            // "illiquid" = brak zarówno 20-dniowego obrotu, jak i 20-dniowego wolumenu
            if (company.AvgTurnover20d is null && company.AvgVolume20d is null)
            {
                return (false, "illiquid_missing_metrics");
            }

            // Bez MinAvgTurnover i bez obrotu ExcludeIlliquid traktujemy jako twardy warunek dodatniego wolumenu.
            if (filter.MinAvgTurnover is null && company.AvgTurnover20d is null && company.AvgVolume20d is { } vol && vol <= 0)
            {
                return (false, "illiquid_zero_volume");
            }
        }

        return (true, null);
    }
}

internal sealed class AlphaUniverseFilterService : IAlphaUniverseFilterService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaUniverseFilterService(
        IAlphaLicenseGate licenseGate,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaUniverseFilterSnapshot> GetDefaultAsync(CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Falls back to the lowest Id when no row is flagged default, and throws only when the
        // table is empty.
        var filter = await context.UniverseFilters.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IsDefault, cancellationToken)
            ?? await context.UniverseFilters.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken);

        return filter is null
            ? throw new InvalidOperationException("Brak wpisu w alpha_universe_filters — uruchom AlphaSchemaPatcher.")
            : ToSnapshot(filter);
    }

    public async Task<IReadOnlyList<AlphaUniverseFilterSnapshot>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Descending on the boolean puts default filters first, then the rest by name.
        var filters = await context.UniverseFilters.AsNoTracking()
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);

        return filters.Select(ToSnapshot).ToList();
    }

    public async Task<AlphaUniverseFilterSnapshot> UpdateAsync(long filterId, AlphaUniverseFilterUpdate update, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // This query is tracked, unlike the reads, so the property changes below are written by
        // SaveChangesAsync.
        var filter = await context.UniverseFilters.FirstOrDefaultAsync(x => x.Id == filterId, cancellationToken)
            ?? throw new InvalidOperationException($"Filtr id={filterId} nie istnieje.");

        // Null values clear these thresholds and so disable their checks in Evaluate, while a null
        // ParamsJson leaves the stored JSON unchanged.
        filter.MinMarketCap = update.MinMarketCap;
        filter.MinAvgTurnover = update.MinAvgTurnover;
        filter.MinFreeFloat = update.MinFreeFloat;
        filter.ExcludeIlliquid = update.ExcludeIlliquid;
        if (update.ParamsJson is not null)
        {
            filter.ParamsJson = update.ParamsJson;
        }

        await context.SaveChangesAsync(cancellationToken);
        // The snapshot reflects the entity as saved, including its unchanged Name, IsDefault and
        // Id.
        return ToSnapshot(filter);
    }

    public async Task<IReadOnlyList<AlphaUniverseCompanyRow>> EvaluateUniverseAsync(long? filterId = null, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var filter = await ResolveFilterAsync(context, filterId, cancellationToken);
        // Companies are loaded only for the GPW_MAIN exchange and ordered by ticker. Each one that
        // is loaded still passes through every rule, so a company outside the active universe
        // shows up as rejected with a reason instead of being left out.
        var companies = await context.Companies.AsNoTracking()
            .Where(x => x.Exchange == "GPW_MAIN")
            .OrderBy(x => x.Ticker)
            .ToListAsync(cancellationToken);

        return companies.Select(company =>
        {
            var (passed, reason) = AlphaUniverseFilterRules.Evaluate(company, filter);
            return new AlphaUniverseCompanyRow(
                CompanyId: company.Id,
                Ticker: company.Ticker,
                Name: company.Name,
                Exchange: company.Exchange,
                MarketCap: company.MarketCap,
                FreeFloat: company.FreeFloat,
                AvgTurnover20d: company.AvgTurnover20d,
                AvgVolume20d: company.AvgVolume20d,
                Passed: passed,
                RejectReason: reason);
        }).ToList();
    }

    /// <summary>
    /// Builds the full evaluated list, with all its rows, and counts the passes in memory, so it
    /// costs as much as EvaluateUniverseAsync.
    /// </summary>
    public async Task<int> CountPassingAsync(long? filterId = null, CancellationToken cancellationToken = default)
    {
        var rows = await EvaluateUniverseAsync(filterId, cancellationToken);
        return rows.Count(x => x.Passed);
    }

    private static async Task<AlphaUniverseFilter> ResolveFilterAsync(AlphaDbContext context, long? filterId, CancellationToken cancellationToken)
    {
        if (filterId is not null)
        {
            var id = filterId.Value;
            return await context.UniverseFilters.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                ?? throw new InvalidOperationException($"Filtr id={id} nie istnieje.");
        }

        // The query has no ordering, so when several filters are flagged default the one returned
        // depends on the database's row order.
        var defaultFilter = await context.UniverseFilters.AsNoTracking().Where(x => x.IsDefault).ToListAsync(cancellationToken);
        if (defaultFilter.Count > 0)
        {
            return defaultFilter[0];
        }

        // Same lowest-Id fallback and exception as GetDefaultAsync, so both paths pick a filter
        // the same way when none is marked default.
        return await context.UniverseFilters.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Brak wpisu w alpha_universe_filters — uruchom AlphaSchemaPatcher.");
    }

    private static AlphaUniverseFilterSnapshot ToSnapshot(AlphaUniverseFilter filter) =>
        new(
            filter.Id,
            filter.Name,
            filter.MinMarketCap,
            filter.MinAvgTurnover,
            filter.MinFreeFloat,
            filter.ExcludeIlliquid,
            filter.IsDefault,
            filter.ParamsJson);
}
