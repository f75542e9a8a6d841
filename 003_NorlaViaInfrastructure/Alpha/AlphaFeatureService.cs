/*
 * Computes per-company features from daily bars as of a date, stores them under model version
 * "features_v0.1", and reads them back. Each public method first passes the license gate, then
 * opens its own short-lived AlphaDbContext from the factory. A compute loads the company's bars
 * and a reference series (the row with ticker "WIG" on exchange "GPW_INDEX") up to the date, hands
 * both to AlphaFeatureEngine.ComputeAsOf, and lets PersistAsync stage one row per feature name. A
 * single SaveChangesAsync then commits them. The universe run repeats the company compute for each
 * active GPW_MAIN company and sums the counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Alpha.Features;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaFeatureService : IAlphaFeatureService
{
    private readonly IAlphaLicenseGate _licenseGate;
    /// <summary>
    /// Every public method creates and disposes its own context, so no tracked state is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaFeatureService(IAlphaLicenseGate licenseGate, IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaFeatureComputeResult> ComputeCompanyAsOfAsync(
        long companyId,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // An unknown company id returns zero counts without writing anything or throwing.
        var company = await context.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == companyId, cancellationToken);
        if (company == null)
        {
            return new AlphaFeatureComputeResult(companyId, asOfDate, 0, 0, "features_v0.1", $"Brak company_id={companyId}.");
        }

        // Projecting to long? makes "no such row" come back as null rather than 0, so the HasValue
        // check below can tell it apart and pass an empty reference series instead.
        var wigId = await context.Companies.AsNoTracking()
            .Where(x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX")
            .Select(x => (long?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // Only bars dated on or before asOfDate are loaded, so the engine never sees later bars.
        var companyBars = await LoadBarsAsync(context, companyId, asOfDate, cancellationToken);
        var wigBars = wigId.HasValue
            ? await LoadBarsAsync(context, wigId.Value, asOfDate, cancellationToken)
            : Array.Empty<AlphaBarPoint>();

        var computed = AlphaFeatureEngine.ComputeAsOf(asOfDate, companyBars, wigBars);
        // PersistAsync only stages inserts and edits in the change tracker, so nothing is stored
        // until the SaveChangesAsync on the next line.
        var (upserted, missing) = await PersistAsync(context, companyId, asOfDate, computed, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        return new AlphaFeatureComputeResult(companyId, asOfDate, upserted, missing, "features_v0.1",
            $"Features {company.Ticker} @{asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}: upserted={upserted}, missing={missing}.");
    }

    public async Task<AlphaFeatureComputeResult> ComputeActiveUniverseAsOfAsync(
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        List<long> ids;
        // This context serves only the id query and is disposed before the loop, because each
        // company compute opens its own.
        await using (var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            ids = await context.Companies.AsNoTracking()
                .Where(x => x.Exchange == "GPW_MAIN" && x.IsActiveUniverse)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
        }

        var upserted = 0;
        var missing = 0;
        // Companies run one after another, each saving on its own. An exception stops the loop,
        // but companies already processed stay saved. Example: 3 companies with 10 features each,
        // 2 of them missing per company, give upserted=30 and missing=6.
        foreach (var id in ids)
        {
            var r = await ComputeCompanyAsOfAsync(id, asOfDate, cancellationToken);
            upserted += r.FeaturesUpserted;
            missing += r.FeaturesMissing;
        }

        // Company id 0 marks this as a whole-universe result.
        return new AlphaFeatureComputeResult(0, asOfDate, upserted, missing, "features_v0.1",
            $"Universe features @{asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}: companies={ids.Count}, upserted={upserted}, missing={missing}.");
    }

    public async Task<IReadOnlyList<AlphaComputedFeature>> GetFeaturesAsync(
        long companyId,
        DateOnly asOfDate,
        DateTime? visibleAt = null,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var query = context.Features.AsNoTracking()
            .Where(x => x.CompanyId == companyId && x.AsOfDate == asOfDate && x.ModelVersion == "features_v0.1");
        // The cutoff is inclusive: a row with AvailableAt equal to visibleAt is returned.
        if (visibleAt.HasValue)
        {
            var cut = visibleAt.Value;
            query = query.Where(x => x.AvailableAt <= cut);
        }

        var items = await query.OrderBy(x => x.FeatureName).ToListAsync(cancellationToken);
        return items.Select(x => new AlphaComputedFeature(x.FeatureName, x.FeatureValue, x.AvailableAt, x.Quality, x.Confidence)).ToList();
    }

    private static async Task<IReadOnlyList<AlphaBarPoint>> LoadBarsAsync(
        AlphaDbContext context,
        long companyId,
        DateOnly asOfDate,
        CancellationToken cancellationToken)
    {
        // Only "1d" interval bars are loaded, in ascending BarDate order, and each bar's
        // AvailableAt is carried into the bar point.
        var rows = await context.OhlcvBars.AsNoTracking()
            .Where(x => x.CompanyId == companyId && x.Interval == "1d" && x.BarDate <= asOfDate)
            .OrderBy(x => x.BarDate)
            .ToListAsync(cancellationToken);
        return rows.Select(x => new AlphaBarPoint(x.BarDate, x.Open, x.High, x.Low, x.Close, x.AdjClose, x.Volume, x.AvailableAt)).ToList();
    }

    private static async Task<(int Upserted, int Missing)> PersistAsync(
        AlphaDbContext context,
        long companyId,
        DateOnly asOfDate,
        IReadOnlyList<AlphaComputedFeature> features,
        CancellationToken cancellationToken)
    {
        // The query is tracked, since PersistAsync edits the returned rows in place and
        // SaveChangesAsync must see those edits. It is keyed by ordinal feature name.
        // ToDictionaryAsync throws if two stored rows share a name.
        var existing = await context.Features
            .Where(x => x.CompanyId == companyId && x.AsOfDate == asOfDate && x.ModelVersion == "features_v0.1")
            .ToDictionaryAsync(x => x.FeatureName, StringComparer.Ordinal, cancellationToken);
        // All rows written in one run get the same IngestedAt.
        var now = DateTime.UtcNow;
        var upserted = 0;
        var missing = 0;

        foreach (var feature in features)
        {
            // A feature counts as missing when its value is null or its quality is "MISSING". It
            // is still written and also counted in upserted, so 5 features with 1 null give (5,
            // 1).
            if (feature.FeatureValue == null || string.Equals(feature.Quality, "MISSING", StringComparison.Ordinal))
            {
                missing++;
            }

            // An existing row is updated in place, keeping its key. Otherwise a new row is added.
            if (existing.TryGetValue(feature.FeatureName, out var row))
            {
                row.FeatureValue = feature.FeatureValue;
                row.AvailableAt = feature.AvailableAt;
                row.Source = "derived";
                row.IngestedAt = now;
                row.Quality = feature.Quality;
                row.Confidence = feature.Confidence;
            }
            else
            {
                context.Features.Add(new AlphaFeature
                {
                    CompanyId = companyId,
                    AsOfDate = asOfDate,
                    FeatureName = feature.FeatureName,
                    FeatureValue = feature.FeatureValue,
                    AvailableAt = feature.AvailableAt,
                    ModelVersion = "features_v0.1",
                    Source = "derived",
                    IngestedAt = now,
                    Quality = feature.Quality,
                    Confidence = feature.Confidence
                });
            }

            upserted++;
        }

        return (upserted, missing);
    }
}
