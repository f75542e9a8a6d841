/*
 * Computes momentum scores for companies on a given date, stores them, and reads them back as a
 * ranking. Every public method first awaits the license gate. Single-company scoring takes the
 * newest "momentum_score" registry entry and the company's features, passes both to
 * MomentumScoreCalculator, and upserts one score row keyed by company, date, score type and model
 * id. The batch method collects active GPW_MAIN companies and scores them one after another. Each
 * of those calls opens and disposes its own context. The ranking reads back only the rows with
 * quality "OK" for the newest model.
 */
using System.Globalization;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Alpha.Scoring;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// Persists momentum scores and exposes a query-side ranking view.
/// </summary>
internal sealed class AlphaScoringService : IAlphaScoringService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaFeatureService _featureService;
    /// <summary>
    /// Each call creates its own short-lived context from this factory, so no change tracking is
    /// shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaScoringService(
        IAlphaLicenseGate licenseGate,
        IAlphaFeatureService featureService,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _featureService = featureService;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaMomentumScoreResult> ScoreMomentumAsOfAsync(
        long companyId,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        // The context is disposed in the finally block, so it is released even when the registry
        // lookup throws.
        var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // The newest entry by CreatedAt wins. With no entry this throws instead of scoring,
            // unlike the ranking query, which returns an empty list.
            var model = await context.ModelRegistry.AsNoTracking()
                .Where(x => x.ModelName == "momentum_score")
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new InvalidOperationException(
                    "Brak momentum_score w alpha_model_registry — uruchom AlphaSchemaPatcher.");

            var features = await _featureService.GetFeaturesAsync(companyId, asOfDate, cancellationToken: cancellationToken);
            // Features are computed and re-read at most once; a second empty result is passed on
            // as-is.
            if (features.Count == 0)
            {
                // Compute features on demand when missing.
                await _featureService.ComputeCompanyAsOfAsync(companyId, asOfDate, cancellationToken);
                features = await _featureService.GetFeaturesAsync(companyId, asOfDate, cancellationToken: cancellationToken);
            }

            // ToDictionary throws ArgumentException if two features share a name, so feature names
            // must be unique per company and date.
            var featuresByName = features.ToDictionary(x => x.FeatureName, StringComparer.Ordinal);
            var result = MomentumScoreCalculator.Compute(
                companyId,
                asOfDate,
                model.Id,
                model.Version,
                model.Status,
                model.ParametersJson,
                featuresByName);

            // UpsertScoreAsync only stages the row; nothing reaches the database until
            // SaveChangesAsync on the next line.
            await UpsertScoreAsync(context, result, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
            return result;
        }
        finally
        {
            await context.DisposeAsync();
        }
    }

    public async Task<AlphaScoringBatchResult> ScoreActiveUniverseMomentumAsOfAsync(
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        IReadOnlyList<long> companyIds;
        // This context is disposed before the loop because each ScoreMomentumAsOfAsync call opens
        // its own.
        await using (var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            companyIds = await context.Companies.AsNoTracking()
                .Where(x => x.Exchange == "GPW_MAIN" && x.IsActiveUniverse)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
        }

        var scored = 0;
        var missing = 0;
        // The fallback is reported only when no company is selected; otherwise the last scored
        // company's version replaces it.
        var version = "v0.1.0";
        foreach (var companyId in companyIds)
        {
            // Companies are scored sequentially. An exception aborts the batch, but rows already
            // saved for earlier companies stay committed.
            var result = await ScoreMomentumAsOfAsync(companyId, asOfDate, cancellationToken);
            version = result.ModelVersion;
            // For three companies where two results have scores, this gives scored=2 and missing=1
            // in the returned summary.
            if (result.HasScore)
            {
                scored++;
            }
            else
            {
                missing++;
            }
        }

        return new AlphaScoringBatchResult(
            asOfDate,
            scored,
            missing,
            version,
            $"Momentum @{asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}: scored={scored}, missing={missing}.");
    }

    public async Task<IReadOnlyList<AlphaMomentumRankingRow>> GetMomentumRankingAsync(
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // This repeats the newest-model lookup from scoring, so the ranking matches the model that
        // wrote the latest scores.
        var model = await context.ModelRegistry.AsNoTracking()
            .Where(x => x.ModelName == "momentum_score")
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        if (model is null)
        {
            return Array.Empty<AlphaMomentumRankingRow>();
        }

        // Only "OK" rows qualify, which drops the "MISSING" rows written by UpsertScoreAsync.
        // Equal scores are ordered by ticker, and a null confidence is reported as 0.
        var rows = await context.Scores.AsNoTracking()
            .Where(score => score.AsOfDate == asOfDate
                && score.ScoreType == "momentum"
                && score.ModelRegistryId == model.Id
                && score.Quality == "OK")
            .Join(
                context.Companies.AsNoTracking(),
                score => score.CompanyId,
                company => company.Id,
                (score, company) => new { score, company })
            .OrderByDescending(x => x.score.ScoreValue)
            .ThenBy(x => x.company.Ticker)
            .Select(x => new AlphaMomentumRankingRow(
                x.company.Id,
                x.company.Ticker,
                x.company.Name,
                x.score.ScoreValue,
                x.score.Confidence ?? 0d,
                x.score.Quality,
                x.score.ExplanationJson))
            .ToListAsync(cancellationToken);

        return rows;
    }

    private static async Task UpsertScoreAsync(
        AlphaDbContext context,
        AlphaMomentumScoreResult result,
        CancellationToken cancellationToken)
    {
        // The query is tracked (no AsNoTracking), so edits to an existing row are picked up by the
        // caller's SaveChangesAsync.
        var existing = await context.Scores.FirstOrDefaultAsync(
            x => x.CompanyId == result.CompanyId
                && x.AsOfDate == result.AsOfDate
                && x.ScoreType == "momentum"
                && x.ModelRegistryId == result.ModelRegistryId,
            cancellationToken);

        var ingested = DateTime.UtcNow;
        // A result without a score is stored as "MISSING" whatever quality the calculator
        // reported.
        var quality = result.HasScore ? result.Quality : "MISSING";

        if (existing is null)
        {
            context.Scores.Add(new AlphaScore
            {
                CompanyId = result.CompanyId,
                AsOfDate = result.AsOfDate,
                ScoreType = "momentum",
                ScoreValue = result.ScoreValue,
                ExplanationJson = result.ExplanationJson,
                ModelRegistryId = result.ModelRegistryId,
                AvailableAt = result.AvailableAt,
                Source = "derived",
                IngestedAt = ingested,
                Quality = quality,
                Confidence = result.Confidence,
            });
            // A new row is only added here; the update path below must not run for it.
            return;
        }

        // The four key fields used in the lookup are left untouched; only the score payload and
        // metadata are overwritten.
        existing.ScoreValue = result.ScoreValue;
        existing.ExplanationJson = result.ExplanationJson;
        existing.AvailableAt = result.AvailableAt;
        existing.IngestedAt = ingested;
        existing.Quality = quality;
        existing.Confidence = result.Confidence;
        existing.Source = "derived";
    }
}
