/*
 * Builds a single company's dashboard card from its ticker, reading stored market data through a
 * fresh no-tracking database context. The company is looked up first, and nothing else is queried
 * if it is missing. The latest daily bar fixes the as-of date, and that date selects the feature
 * rows. Those features, the latest momentum score and the newest alpha_score model parameters go
 * to the scoring calculators. Their results, the opportunity status and a probability message are
 * turned into display text by AlphaExplainPolish.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using NorlaVia.Infrastructure.Alpha.Scoring;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaCompanyDashboardService : IAlphaCompanyDashboardService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaProbabilityService _probabilityService;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaCompanyDashboardService(
        IAlphaLicenseGate licenseGate,
        IAlphaProbabilityService probabilityService,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _probabilityService = probabilityService;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaCompanyDashboard?> GetByTickerAsync(string ticker, CancellationToken cancellationToken = default)
    {
        // The license gate runs before any input check, so even a blank ticker goes through it
        // before the method returns null.
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(ticker)) return null;

        // Normalising here lets " kgh " match a stored "KGH", since the query compares with plain
        // equality.
        var key = ticker.Trim().ToUpperInvariant();
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var company = await db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Ticker == key && x.Exchange == "GPW_MAIN", cancellationToken);
        if (company is null) return null;

        var bar = await db.OhlcvBars
            .AsNoTracking()
            .Where(x => x.CompanyId == company.Id && x.Interval == "1d")
            .OrderByDescending(x => x.BarDate)
            .FirstOrDefaultAsync(cancellationToken);

        // Feature rows only match this exact date, so with no daily bar the lookup uses today's
        // UTC date instead.
        var asOf = bar?.BarDate ?? DateOnly.FromDateTime(DateTime.UtcNow);

        // ToDictionaryAsync throws if two feature rows for this company and date share a
        // FeatureName.
        var features = await db.Features
            .AsNoTracking()
            .Where(x => x.CompanyId == company.Id && x.AsOfDate == asOf)
            .ToDictionaryAsync(x => x.FeatureName, x => x.FeatureValue, cancellationToken);

        var score = await db.Scores
            .AsNoTracking()
            .Where(x => x.CompanyId == company.Id && x.ScoreType == "momentum")
            .OrderByDescending(x => x.AsOfDate)
            .FirstOrDefaultAsync(cancellationToken);

        // Every fundamental input is passed as null here, so fund reflects only how the calculator
        // treats missing data.
        var fund = FundamentalScoreCalculator.Compute(null, null, null, null, null);

        // A feature key that is absent becomes a null input rather than an error.
        var risk = RiskScoreCalculator.Compute(features.TryGetValue("vol_20d", out var vol) ? vol : null,
            features.TryGetValue("avg_turnover_20d", out var liq) ? liq : null, null);

        // The row with the highest Id counts as the current parameters, and "{}" is used when none
        // exist.
        var modelParams = await db.ModelRegistry
            .AsNoTracking()
            .Where(x => x.ModelName == "alpha_score")
            .OrderByDescending(x => x.Id)
            .Select(x => x.ParametersJson)
            .FirstOrDefaultAsync(cancellationToken) ?? "{}";

        // Risk feeds the alpha score only when its result is Ok, and nav is always null.
        double? risky = null;
        if (risk.Ok) risky = risk.Value;
        double? momentum = score?.ScoreValue;
        double? nav = null;
        var alpha = AlphaScoreCalculator.Compute(modelParams, momentum, nav, risky);

        var opStatus = await db.OpportunityStatuses
            .AsNoTracking()
            .Where(x => x.CompanyId == company.Id)
            .OrderByDescending(x => x.AsOfDate)
            .Select(x => x.Status)
            .FirstOrDefaultAsync(cancellationToken);

        var prob = await _probabilityService.EstimateAsync(company.Id, cancellationToken);

        // With no bar and a failed fundamental result, this gives "STALE+MISSING_FUND"; with a bar
        // it gives "MISSING_FUND".
        var dataQuality = bar is null ? "STALE" : "OK";
        if (!fund.Ok) dataQuality = dataQuality == "STALE" ? "STALE+MISSING_FUND" : "MISSING_FUND";

        return new AlphaCompanyDashboard(
            company.Id,
            company.Ticker,
            company.Name,
            company.Sector,
            bar?.AdjClose ?? bar?.Close,
            score?.ScoreValue,
            fund.Ok ? fund.Value : null,
            risk.Ok ? risk.Value : null,
            alpha.Ok ? alpha.Value : null,
            AlphaExplainPolish.FormatOpportunityStatus(opStatus),
            AlphaExplainPolish.FormatMomentum(score?.ExplanationJson ?? "Momentum MISSING"),
            AlphaExplainPolish.FormatStatusPayload(fund.Explain),
            AlphaExplainPolish.FormatStatusPayload(risk.Explain),
            AlphaExplainPolish.FormatAlpha(alpha.Explain),
            prob.Message,
            AlphaExplainPolish.FormatDataQuality(dataQuality),
            $"Karta spółki {company.Ticker}, dane na {asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}."
        );
    }
}
