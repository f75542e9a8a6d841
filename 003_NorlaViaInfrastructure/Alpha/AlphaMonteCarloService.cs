/*
 * Estimates the value distribution of the active paper portfolio at its experiment's target date
 * by bootstrap resampling of recent WIG daily returns, and records each run. RunAsync loads the
 * snapshot and experiment, builds the return pool and simulates at least 10 000 paths over the
 * remaining weekdays. It then computes the threshold and ruin probabilities, saves a row with the
 * parameters, their SHA-256 hash and the results, and checks ruin against the experiment's limit.
 * GetLatestAsync rebuilds the same result shape from the newest stored row.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaMonteCarloService : IAlphaMonteCarloService
{
    public const string ModelVersion = "mc_bootstrap_v0.1";
    /// <summary>
    /// Lower bound on the path count: smaller requests are raised to this value.
    /// </summary>
    public const int MinPaths = 10_000;

    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaPaperPortfolioService _paperService;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaMonteCarloService(
        IAlphaLicenseGate licenseGate,
        IAlphaPaperPortfolioService paperService,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _paperService = paperService;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaMonteCarloResult> RunAsync(AlphaMonteCarloRequest request, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        var snap = await _paperService.GetActiveSnapshotAsync(cancellationToken);
        var nPaths = Math.Max(request.NPaths, MinPaths);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var experiment = await context.Experiments.AsNoTracking()
            .FirstAsync(x => x.Id == snap.ExperimentId, cancellationToken);

        // The pool is built from stored WIG bars. With none, the pool is empty and the mean step
        // is 0.
        var dailyPool = await CalibrateDailyReturnsAsync(context, snap, cancellationToken);
        var meanStep = dailyPool.Count == 0 ? 0.0 : dailyPool.Average();
        // A caller-supplied mean is accepted only if it matches the calibrated mean within 1e-6.
        // Any other value throws, so the simulation cannot be driven by a target return.
        if (request.WishfulMu.HasValue && Math.Abs(request.WishfulMu.Value - meanStep) > 1e-6)
        {
            throw new InvalidOperationException(
                "Odrzut wishful μ — Monte Carlo kalibruje się z OOS/paper returns, nie z required return.");
        }

        // The horizon counts weekdays after today (UTC) up to and including the target date. It is
        // at least 1, so a past target still simulates one step.
        var horizonDays = Math.Max(1, CountWeekdays(DateOnly.FromDateTime(DateTime.UtcNow), experiment.TargetDate));
        // A fixed seed with the same pool and horizon produces the same draws, which makes runs
        // repeatable.
        var rng = new Random(request.Seed);
        var endings = new double[nPaths];
        // An empty pool is replaced by a single zero return, so every path stays flat at the
        // starting NAV.
        var pool = dailyPool.Count == 0 ? new[] { 0.0 } : dailyPool.ToArray();
        for (var p = 0; p < nPaths; p++)
        {
            var value = snap.Nav;
            // Each day draws one return uniformly, with replacement, and compounds it. Example: a
            // NAV of 20 000 with draws of 0.01 and then -0.02 gives 20 000 × 1.01 × 0.98 = 19 796.
            for (var d = 0; d < horizonDays; d++)
            {
                var r = pool[rng.Next(pool.Length)];
                value *= (1 + r);
            }

            endings[p] = value;
        }

        // The ruin threshold is the experiment JSON's "value" field or, failing that, half the
        // initial capital.
        var ruinThreshold = ParseRuin(experiment.RuinDefinitionJson, experiment.InitialCapital * 0.5);
        // The thresholds are absolute amounts and do not scale with the starting NAV.
        var result = new
        {
            p_ge_30k = Fraction(endings, x => x >= 30_000),
            p_ge_50k = Fraction(endings, x => x >= 50_000),
            p_ge_100k = Fraction(endings, x => x >= 100_000),
            p_lt_15k = Fraction(endings, x => x < 15_000),
            p_lt_10k = Fraction(endings, x => x < 10_000),
            p_lt_5k = Fraction(endings, x => x < 5_000),
            p_ruin = Fraction(endings, x => x < ruinThreshold),
            mean_step = meanStep,
            horizon_days = horizonDays,
            start_nav = snap.Nav
        };

        // These settings identify the run. Only the pool's size is included, not the returns it
        // holds.
        var paramsJson = JsonSerializer.Serialize(new
        {
            n_paths = nPaths,
            seed = request.Seed,
            mean_step = meanStep,
            horizon_days = horizonDays,
            calib_pool_size = pool.Length,
            emission = "paper_or_wig_bootstrap"
        });
        var paramsHash = Sha256Hex(paramsJson);

        var row = new AlphaMonteCarloRun
        {
            PortfolioId = snap.PortfolioId,
            ExperimentId = snap.ExperimentId,
            AsOf = DateTime.UtcNow,
            NPaths = nPaths,
            Seed = request.Seed,
            ParamsHash = paramsHash,
            ParamsJson = paramsJson,
            ResultJson = JsonSerializer.Serialize(result),
            CreatedAt = DateTime.UtcNow,
            ModelVersion = ModelVersion
        };

        context.MonteCarloRuns.Add(row);
        // Saving assigns the row id that is returned in the result.
        await context.SaveChangesAsync(cancellationToken);

        var pRuin = result.p_ruin;
        // The comparison is strict, so a ruin probability equal to the limit is not flagged.
        var exceeds = pRuin > experiment.MaxRuinProbability;
        return new AlphaMonteCarloResult(
            row.Id,
            nPaths,
            request.Seed,
            paramsHash,
            result.p_ge_30k,
            result.p_ge_50k,
            result.p_ge_100k,
            result.p_lt_15k,
            result.p_lt_10k,
            result.p_lt_5k,
            pRuin,
            experiment.MaxRuinProbability,
            exceeds,
            exceeds
                ? "OSTRZEŻENIE: P(ruin) powyżej limitu eksperymentu — nie optymalizuj pod 100k kosztem ruin."
                : "MC z kalibracją bootstrap (nie z required return).");
    }

    /// <summary>
    /// The newest run is picked by highest id. Values are read back from ResultJson by the property
    /// names RunAsync writes, and the ruin limit comes from the experiment's current value.
    /// </summary>
    public async Task<AlphaMonteCarloResult?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.MonteCarloRuns.AsNoTracking()
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (row is null)
        {
            return null;
        }

        using var doc = JsonDocument.Parse(row.ResultJson);
        var root = doc.RootElement;
        var experiment = await context.Experiments.AsNoTracking()
            .FirstAsync(x => x.Id == row.ExperimentId, cancellationToken);

        var pRuin = root.GetProperty("p_ruin").GetDouble();
        return new AlphaMonteCarloResult(
            row.Id,
            row.NPaths,
            row.Seed,
            row.ParamsHash,
            root.GetProperty("p_ge_30k").GetDouble(),
            root.GetProperty("p_ge_50k").GetDouble(),
            root.GetProperty("p_ge_100k").GetDouble(),
            root.GetProperty("p_lt_15k").GetDouble(),
            root.GetProperty("p_lt_10k").GetDouble(),
            root.GetProperty("p_lt_5k").GetDouble(),
            pRuin,
            experiment.MaxRuinProbability,
            pRuin > experiment.MaxRuinProbability,
            "Ostatni zapisany run MC.");
    }

    /// <summary>
    /// Builds simple daily returns from consecutive WIG bars in date order, using AdjClose when
    /// present and Close otherwise, and skips pairs whose previous price is not positive. Example:
    /// 100 then 102 gives 0.02. Only the latest 252 returns are kept.
    /// </summary>
    private static async Task<List<double>> CalibrateDailyReturnsAsync(
        AlphaDbContext context,
        AlphaPaperSnapshot snap,
        CancellationToken cancellationToken)
    {
        var wig = await context.Companies.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX", cancellationToken);
        if (wig is not null)
        {
            var bars = await context.OhlcvBars.AsNoTracking()
                .Where(x => x.CompanyId == wig.Id && x.Interval == AlphaMarketDataService.Interval1d)
                .OrderBy(x => x.BarDate)
                .ToListAsync(cancellationToken);
            var pool = new List<double>();
            for (var i = 1; i < bars.Count; i++)
            {
                var prev = (double)(bars[i - 1].AdjClose ?? bars[i - 1].Close);
                var cur = (double)(bars[i].AdjClose ?? bars[i].Close);
                if (prev > 0)
                {
                    pool.Add(cur / prev - 1);
                }
            }

            if (pool.Count > 0)
            {
                return pool.TakeLast(252).ToList();
            }
        }

        return [];
    }

    /// <summary>
    /// A missing "value" property or malformed JSON yields the fallback. A "value" that is not a
    /// number still throws from GetDouble.
    /// </summary>
    private static double ParseRuin(string json, double fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("value", out var value))
            {
                return value.GetDouble();
            }
        }
        catch (JsonException)
        {
        }

        return fallback;
    }

    /// <summary>
    /// Gives the share of paths meeting the predicate. The divisor is at least MinPaths, so it is
    /// never zero.
    /// </summary>
    private static double Fraction(double[] values, Func<double, bool> pred) =>
        (double)values.Count(pred) / values.Length;

    private static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Counts Monday to Friday dates after from, through to inclusive, with holidays not excluded.
    /// Example: a Friday to the following Monday gives 1, and a to on or before from gives 0.
    /// </summary>
    private static int CountWeekdays(DateOnly from, DateOnly to)
    {
        var count = 0;
        for (var d = from.AddDays(1); d <= to; d = d.AddDays(1))
        {
            if (d.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
            {
                count++;
            }
        }

        return count;
    }
}
