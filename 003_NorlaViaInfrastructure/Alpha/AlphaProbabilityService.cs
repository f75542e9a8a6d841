/*
 * Estimates how often stocks in the same momentum range as a company later rose in price, once the
 * license gate has been passed. EstimateAsync buckets the company's latest momentum score. It then
 * walks the 500 most recent momentum scores across all companies, keeps those in the same bucket
 * whose forward return can be measured, and counts the positive ones. ForwardReturnAsync computes
 * each return from daily bars using the caller's context. Fewer than NMin analogues gives an
 * estimate with no probability and LOW confidence.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaProbabilityService : IAlphaProbabilityService
{
    public const string ModelVersion = "empirical_analogues_v0.1";
    /// <summary>
    /// Minimum analogue count before a probability is reported; below it the estimate's probability
    /// is null.
    /// </summary>
    public const int NMin = 30;

    private readonly IAlphaLicenseGate licenseGate;
    private readonly IDbContextFactory<AlphaDbContext> dbContextFactory;

    public AlphaProbabilityService(
        IAlphaLicenseGate licenseGate,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        this.licenseGate = licenseGate;
        this.dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaProbabilityEstimate> EstimateAsync(long companyId, CancellationToken cancellationToken = default)
    {
        // Awaited before the context is created, so the gate check precedes any database work.
        await licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var latestMomentum = await context.Scores
            .AsNoTracking()
            .Where(x => x.CompanyId == companyId && x.ScoreType == "momentum")
            .OrderByDescending(x => x.AsOfDate)
            .FirstOrDefaultAsync(cancellationToken);

        // Below 40 is low, 40 up to but not including 65 is mid, and 65 and above is high: 64.9 is
        // mid and 65 is high. A company without a score gets "unknown", which no historical point
        // can match, so the result has zero analogues.
        var bucket = latestMomentum?.ScoreValue is not { } m ? "unknown"
            : m < 40 ? "low_momentum"
            : m < 65 ? "mid_momentum"
            : "high_momentum";

        var historical = await context.Scores
            .AsNoTracking()
            .Where(x => x.ScoreType == "momentum")
            .OrderByDescending(x => x.AsOfDate)
            .Take(500)
            .ToListAsync(cancellationToken);

        var analogues = 0;
        var hits = 0;
        foreach (var point in historical)
        {
            // Uses the same cut-offs as the company's bucket so that the string comparison lines
            // up.
            var b = point.ScoreValue < 40 ? "low_momentum" : point.ScoreValue < 65 ? "mid_momentum" : "high_momentum";
            if (b != bucket)
            {
                continue;
            }

            // Runs one bar query per matching point, sequentially on the shared context.
            var forward = await ForwardReturnAsync(context, point.CompanyId, point.AsOfDate, cancellationToken);
            if (forward is null)
            {
                continue;
            }

            analogues++;
            if (forward > 0)
            {
                hits++;
            }
        }

        if (analogues < NMin)
        {
            return new AlphaProbabilityEstimate(
                bucket,
                analogues,
                null,
                "LOW",
                "empirical_bucket_forward_20d",
                ModelVersion,
                $"Za mało analogów (N={analogues}, wymagane ≥{NMin}) — niska pewność; nie pokazuję precyzyjnego %.");
        }

        // Share of strictly positive returns, so a zero return counts as a miss: 42 hits out of 60
        // gives 0.7.
        var probability = (double)hits / analogues;
        return new AlphaProbabilityEstimate(
            bucket,
            analogues,
            probability,
            analogues >= 100 ? "MEDIUM" : "LOW",
            "empirical_bucket_forward_20d",
            ModelVersion,
            $"Szacunkowy odsetek dodatnich stóp 20-sesyjnych: {probability.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} (N={analogues}, pewność={(analogues >= 100 ? "średnia" : "niska")}).");
    }

    private static async Task<double?> ForwardReturnAsync(
        AlphaDbContext context,
        long companyId,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        // Daily bars from the score date through 40 days later, oldest first.
        var prices = await context.OhlcvBars
            .AsNoTracking()
            .Where(x => x.CompanyId == companyId
                && x.Interval == "1d"
                && x.BarDate >= asOf
                && x.BarDate <= asOf.AddDays(40))
            .OrderBy(x => x.BarDate)
            .ToListAsync(cancellationToken);

        if (prices.Count < 2)
        {
            return null;
        }

        // Entry is the earliest bar in the window, preferring the adjusted close.
        var entry = prices[0].AdjClose ?? prices[0].Close;
        // Exit is the first bar at least 20 days after asOf; if the 40-day window has none, no
        // return is produced.
        var exit = prices.FirstOrDefault(x => x.BarDate >= asOf.AddDays(20));
        if (exit is null)
        {
            return null;
        }

        var exitPrice = exit.AdjClose ?? exit.Close;
        // A non-positive entry yields null; otherwise this is the simple return, so 50 to 55 gives
        // 0.1.
        return entry <= 0 ? null : exitPrice / entry - 1;
    }
}
