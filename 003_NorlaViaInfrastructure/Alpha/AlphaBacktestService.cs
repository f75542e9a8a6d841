/*
 * Runs daily-bar backtests for three strategies and stores each run with its equity curve, trades
 * and summary metrics. The strategies are a WIG buy-and-hold, a basket ranked by traded volume,
 * and a basket ranked by momentum score. RunAsync checks the license gate and validates the cost
 * model, storing a failed run if the model is rejected. It then loads bars, companies, listings
 * and scores into memory, saves the run row, and dispatches on the strategy name. Both basket
 * strategies go through RunBasket, which takes a selector delegate and uses TryFill for fill
 * prices and MarkNav for valuation. Any exception after the run row is saved is recorded on that
 * row instead of propagating.
 */
using System.Text.Json;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Alpha.Backtest;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaBacktestService : IAlphaBacktestService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    /// <summary>
    /// RunAsync's switch matches request.StrategyName against these exactly. Any other name throws
    /// inside the try and ends as a failed run. The two basket constants also become the strategy
    /// tag in each trade's SignalJson.
    /// </summary>
    public const string StrategyBenchmarkWig = "benchmark_wig";
    public const string StrategyBaselineEqual = "baseline_equal_liquid";
    public const string StrategyMomentum = "momentum_v0";

    public AlphaBacktestService(IAlphaLicenseGate licenseGate, IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaBacktestRunSummary> RunAsync(AlphaBacktestRunRequest request, CancellationToken cancellationToken = default)
    {
        // Every public entry point checks the license gate before it creates a database context.
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        // When the request has no cost model, this fixed default is the one validated, stored in
        // CostModelJson and used for every fill.
        var cost = request.CostModel ?? new AlphaCostModelParams(10, 5, 15, 5, 200_000, 40, 1.0);
        try
        {
            // A cost model rejected for the requested status is not thrown to the caller. It is
            // stored as a failed run carrying the exception message.
            BacktestCostModel.EnsureOfficialCostsAllowed(cost, request.Status);
        }
        catch (InvalidOperationException ex)
        {
            return await PersistFailedAsync(request, cost, ex.Message, cancellationToken);
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The padding keeps daily bars from before TestStart available to MarkNav and the WIG
        // entry lookup, which take the last bar on or before a date. It also keeps bars after
        // TestEnd in the per-company series that fill lookups read.
        var bars = await context.OhlcvBars.AsNoTracking()
            .Where(x => x.Interval == "1d" && x.BarDate >= request.TestStart.AddDays(-5) && x.BarDate <= request.TestEnd.AddDays(15))
            .ToListAsync(cancellationToken);
        // Companies and point-in-time listings are loaded unfiltered. The strategies filter them
        // in memory by exchange and listing date.
        var companies = await context.Companies.AsNoTracking().ToListAsync(cancellationToken);
        var listings = await context.ListingsPit.AsNoTracking().ToListAsync(cancellationToken);
        // Scores start 30 days before TestStart, so RunMomentum's fallback can find an earlier
        // score on the first test days.
        var scores = await context.Scores.AsNoTracking()
            .Where(x => x.ScoreType == "momentum" && x.AsOfDate >= request.TestStart.AddDays(-30) && x.AsOfDate <= request.TestEnd)
            .ToListAsync(cancellationToken);

        var run = new AlphaBacktestRun
        {
            StrategyName = request.StrategyName,
            StrategyVersion = "v0.1.0",
            StartedAt = DateTime.UtcNow,
            TrainStart = request.TrainStart,
            TrainEnd = request.TrainEnd,
            TestStart = request.TestStart,
            TestEnd = request.TestEnd,
            UniverseFilterJson = "{\"exchange\":\"GPW_MAIN\"}",
            CostModelJson = BacktestCostModel.ToJson(cost),
            FillAssumption = request.FillAssumption,
            ParamsJson = JsonSerializer.Serialize(new { request.TopK, request.WalkForward, request.TrainStart, request.TrainEnd }),
            BenchmarkTicker = "WIG",
            BiasFlagsJson = "{\"survivorship_controls\":\"partial\",\"look_ahead_guards\":\"basic\"}",
            Status = request.Status,
        };
        // The run is saved before the engine runs so that run.Id exists. Every equity point and
        // trade built by the engines carries that Id.
        context.BacktestRuns.Add(run);
        await context.SaveChangesAsync(cancellationToken);
        try
        {
            EngineResult result = request.StrategyName switch
            {
                StrategyBenchmarkWig => RunBenchmarkWig(run.Id, request, cost, bars, companies),
                StrategyBaselineEqual => RunEqualWeight(run.Id, request, cost, bars, companies, listings),
                StrategyMomentum => RunMomentum(run.Id, request, cost, bars, companies, listings, scores),
                _ => throw new InvalidOperationException($"Nieznana strategia: {request.StrategyName}"),
            };
            context.BacktestEquity.AddRange(result.Equity);
            context.BacktestTrades.AddRange(result.Trades);
            run.MetricsJson = result.MetricsJson;
            run.FinishedAt = DateTime.UtcNow;
            // Status is set back to the requested value after a successful run.
            run.Status = request.Status;
            await context.SaveChangesAsync(cancellationToken);
            return Map(run);
        }
        catch (Exception ex)
        {
            // This catch covers the engine, the unknown-strategy throw and the result save. The
            // already-saved row is marked failed with the message and returned, not rethrown.
            run.Status = "failed";
            run.ErrorMessage = ex.Message;
            run.FinishedAt = DateTime.UtcNow;
            await context.SaveChangesAsync(cancellationToken);
            return Map(run);
        }
    }

    public async Task<IReadOnlyList<AlphaBacktestRunSummary>> ListRunsAsync(int take = 20, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Runs come back newest Id first. take is clamped, so 0 returns one row and 500 returns
        // 100.
        var rows = await context.BacktestRuns.AsNoTracking().OrderByDescending(x => x.Id).Take(Math.Clamp(take, 1, 100)).ToListAsync(cancellationToken);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Uses its own context and loads no market data. The stored row carries only the request's
    /// identity, test range, cost model and error, with empty universe and params JSON.
    /// </summary>
    private async Task<AlphaBacktestRunSummary> PersistFailedAsync(AlphaBacktestRunRequest request, AlphaCostModelParams cost, string error, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var run = new AlphaBacktestRun
        {
            StrategyName = request.StrategyName,
            StrategyVersion = "v0.1.0",
            StartedAt = DateTime.UtcNow,
            FinishedAt = DateTime.UtcNow,
            TestStart = request.TestStart,
            TestEnd = request.TestEnd,
            UniverseFilterJson = "{}",
            CostModelJson = BacktestCostModel.ToJson(cost),
            FillAssumption = request.FillAssumption,
            ParamsJson = "{}",
            BenchmarkTicker = "WIG",
            BiasFlagsJson = "{\"survivorship_controls\":\"partial\"}",
            Status = "failed",
            ErrorMessage = error,
        };
        context.BacktestRuns.Add(run);
        await context.SaveChangesAsync(cancellationToken);
        return Map(run);
    }

    /// <summary>
    /// Buys WIG once with the full 20,000 at the first test-range bar and holds it. Each bar's NAV
    /// is the remaining cash plus qty times the bar price, and the benchmark is price divided by
    /// entry. For example, entry 100 and a later price 110 give qty 200 and a benchmark of 1.10.
    /// </summary>
    private static EngineResult RunBenchmarkWig(long runId, AlphaBacktestRunRequest request, AlphaCostModelParams cost, IReadOnlyList<AlphaOhlcvBar> bars, IReadOnlyList<AlphaCompany> companies)
    {
        var wig = companies.FirstOrDefault(x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX")
            ?? throw new InvalidOperationException("Brak WIG w companies.");
        var wigBars = bars.Where(x => x.CompanyId == wig.Id && x.BarDate >= request.TestStart && x.BarDate <= request.TestEnd)
            .OrderBy(x => x.BarDate).ToList();
        // At least two bars are needed for MetricsJson to compute returns.
        if (wigBars.Count < 2)
        {
            throw new InvalidOperationException("Za mało barów WIG w zakresie testu.");
        }

        var initial = 20_000d;
        var entry = Px(wigBars[0]);
        var qty = initial / entry;
        var buyFill = BacktestCostModel.ApplyBuy(entry, qty, cost);
        var cash = initial - qty * buyFill.EffectivePrice - buyFill.Fee;
        var equity = new List<AlphaBacktestEquityPoint>();
        var trades = new List<AlphaBacktestTrade> { new()
        {
            RunId = runId, CompanyId = wig.Id, Side = "BUY", Qty = qty, Price = buyFill.EffectivePrice, Fee = buyFill.Fee, TradeDate = wigBars[0].BarDate, SignalJson = "{\"strategy\":\"benchmark_wig\"}",
        } };
        // Peak starts at 0, so the first NAV becomes the peak and the first drawdown is 0.
        var peak = 0d;
        foreach (var bar in wigBars)
        {
            var nav = cash + qty * Px(bar);
            peak = Math.Max(peak, nav);
            var dd = peak <= 0 ? 0 : (peak - nav) / peak;
            var bench = Px(bar) / entry;
            equity.Add(new AlphaBacktestEquityPoint { RunId = runId, BarDate = bar.BarDate, Equity = nav, Cash = cash, Drawdown = dd, BenchmarkEquity = bench });
        }
        return new EngineResult(equity, trades, MetricsJson(equity, request.FillAssumption));
    }

    /// <summary>
    /// Ranks the listed GPW_MAIN companies by their summed volume over their last 20 bars up to the
    /// decision day, counting a null volume as 0. It keeps the top TopK, and RunBasket gives each
    /// of them an equal slot of NAV.
    /// </summary>
    private static EngineResult RunEqualWeight(
        long runId,
        AlphaBacktestRunRequest request,
        AlphaCostModelParams cost,
        IReadOnlyList<AlphaOhlcvBar> bars,
        IReadOnlyList<AlphaCompany> companies,
        IReadOnlyList<AlphaListingPit> listings)
    {
        return RunBasket(runId, request, cost, bars, companies, listings, (day, tradable) =>
        {
            return tradable.Select(c =>
                {
                    var vol = bars.Where(b => b.CompanyId == c.Id && b.BarDate <= day)
                        .OrderByDescending(b => b.BarDate).Take(20).Sum(b => b.Volume ?? 0);
                    return (Company: c, Vol: vol);
                })
                .OrderByDescending(x => x.Vol)
                .Take(request.TopK)
                .Select(x => x.Company.Id)
                .ToList();
        }, StrategyBaselineEqual);
    }

    private static EngineResult RunMomentum(
        long runId,
        AlphaBacktestRunRequest request,
        AlphaCostModelParams cost,
        IReadOnlyList<AlphaOhlcvBar> bars,
        IReadOnlyList<AlphaCompany> companies,
        IReadOnlyList<AlphaListingPit> listings,
        IReadOnlyList<AlphaScore> scores)
    {
        // With WalkForward and a TrainEnd, only scores strictly after TrainEnd are used. With
        // WalkForward but no TrainEnd, all loaded scores stay usable.
        IEnumerable<AlphaScore> usable = scores;
        if (request.WalkForward)
        {
            if (request.TrainEnd.HasValue)
            {
                usable = scores.Where(s => s.AsOfDate > request.TrainEnd.Value);
            }
        }

        var byDay = usable.GroupBy(s => s.AsOfDate).ToDictionary(g => g.Key, g => g.ToList());
        return RunBasket(runId, request, cost, bars, companies, listings, (day, tradable) =>
        {
            // When scores exist on exactly the decision day, only those companies are ranked.
            // Otherwise each company's latest score on or before the day is used.
            if (!byDay.TryGetValue(day, out var daySigs))
            {
                daySigs = usable.Where(s => s.AsOfDate <= day).GroupBy(s => s.CompanyId)
                    .Select(g => g.OrderByDescending(x => x.AsOfDate).First()).ToList();
            }

            var tradableIds = tradable.Select(t => t.Id).ToHashSet();
            // Keeps scores of companies tradable and listed today, takes the highest ScoreValue
            // first, and stops at TopK.
            return daySigs.Where(s => tradableIds.Contains(s.CompanyId))
                .OrderByDescending(s => s.ScoreValue)
                .Take(request.TopK)
                .Select(s => s.CompanyId)
                .ToList();
        }, StrategyMomentum);
    }

    private static EngineResult RunBasket(
        long runId,
        AlphaBacktestRunRequest request,
        AlphaCostModelParams cost,
        IReadOnlyList<AlphaOhlcvBar> bars,
        IReadOnlyList<AlphaCompany> companies,
        IReadOnlyList<AlphaListingPit> listings,
        Func<DateOnly, IReadOnlyList<AlphaCompany>, IReadOnlyList<long>> pickTargets,
        string strategyTag)
    {
        // Only GPW_MAIN companies can be picked. WIG is used solely as the benchmark.
        var tradable = companies.Where(c => c.Exchange == "GPW_MAIN").ToList();
        var byCompany = bars.GroupBy(b => b.CompanyId).ToDictionary(g => g.Key, g => g.OrderBy(x => x.BarDate).ToList());
        // Trading dates are the union of all bar dates in the test range across every company,
        // including WIG. So a date counts if any single company has a bar on it.
        var tradingDates = bars.Where(b => b.BarDate >= request.TestStart && b.BarDate <= request.TestEnd)
            .Select(b => b.BarDate).Distinct().OrderBy(d => d).ToList();
        if (tradingDates.Count < 3)
        {
            throw new InvalidOperationException("Za mało sesji w zakresie backtestu.");
        }

        var initial = 20_000d;
        var cash = initial;
        var positions = new Dictionary<long, double>();
        var equity = new List<AlphaBacktestEquityPoint>();
        var trades = new List<AlphaBacktestTrade>();
        // Peak starts at the initial capital, so a first-day loss already shows a drawdown.
        var peak = initial;
        var wig = companies.FirstOrDefault(x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX");
        var wigSeries = wig is not null && byCompany.TryGetValue(wig.Id, out var ws) ? ws : null;
        // The benchmark base is the last WIG bar on or before the first trading date. Without it,
        // BenchmarkEquity stays 1.0.
        var wigEntry = wigSeries?.LastOrDefault(x => x.BarDate <= tradingDates[0]);

        for (var i = 0; i < tradingDates.Count; i++)
        {
            var day = tradingDates[i];
            // The basket is rebalanced on trading-date indexes 0, 5, 10 and so on, not on calendar
            // weeks. Between rebalances, positions only drift in value.
            if (i % 5 == 0)
            {
                var tradableNow = tradable.Where(c => IsListed(listings, c.Id, day)).ToList();
                var targetIds = pickTargets(day, tradableNow);
                var nav = MarkNav(cash, positions, byCompany, day);
                var slotNav = targetIds.Count == 0 ? 0 : nav / targetIds.Count;

                // Held companies that are no longer targets are sold in full. ToList lets
                // positions be removed while iterating. A position with no resolvable fill is kept
                // until a later rebalance.
                foreach (var (id, qty) in positions.ToList())
                {
                    if (targetIds.Contains(id))
                    {
                        continue;
                    }

                    if (qty <= 0)
                    {
                        continue;
                    }

                    if (!TryFill(request.FillAssumption, day, id, byCompany, out var fillDate, out var raw))
                    {
                        continue;
                    }

                    var fill = BacktestCostModel.ApplySell(raw, qty, cost);
                    cash += qty * fill.EffectivePrice - fill.Fee;
                    trades.Add(Trade(runId, id, "SELL", qty, fill, fillDate, strategyTag));
                    positions.Remove(id);
                }

                // NAV is recomputed after the sells so slot sizes reflect the sale proceeds and
                // fees. For example, a NAV of 20,000 with 4 targets gives 5,000 per slot.
                nav = MarkNav(cash, positions, byCompany, day);
                slotNav = targetIds.Count == 0 ? 0 : nav / targetIds.Count;

                // Targets are processed in the order pickTargets returned them. Held targets are
                // only topped up; a target worth more than its slot is never trimmed.
                foreach (var id in targetIds)
                {
                    if (!TryFill(request.FillAssumption, day, id, byCompany, out var fillDate, out var raw))
                    {
                        continue;
                    }

                    var currentQty = positions.GetValueOrDefault(id);
                    // The current value uses the raw fill price, while NAV uses Px on the decision
                    // day, so the two can differ.
                    var currentValue = currentQty * raw;
                    var deltaValue = slotNav - currentValue;
                    // Differences under 1 in value are ignored, which avoids tiny trades.
                    if (Math.Abs(deltaValue) < 1)
                    {
                        continue;
                    }

                    if (deltaValue > 0)
                    {
                        var qty = deltaValue / raw;
                        var buy = BacktestCostModel.ApplyBuy(raw, qty, cost);
                        var totalCost = qty * buy.EffectivePrice + buy.Fee;
                        // When cash is short, qty shrinks to what the remaining cash covers after
                        // the fee, and the quote is redone at that size. For example, cash 3,000,
                        // fee 10 and an effective price of 50 give qty 59.8. Later targets may
                        // then get little or nothing.
                        if (totalCost > cash)
                        {
                            qty = Math.Max(0, (cash - buy.Fee) / buy.EffectivePrice);
                            if (qty <= 0)
                            {
                                continue;
                            }

                            buy = BacktestCostModel.ApplyBuy(raw, qty, cost);
                            totalCost = qty * buy.EffectivePrice + buy.Fee;
                        }

                        cash -= totalCost;
                        positions[id] = currentQty + qty;
                        trades.Add(Trade(runId, id, "BUY", qty, buy, fillDate, strategyTag));
                    }
                }
            }

            // An equity point is written for every trading date, marking each position at its last
            // bar on or before that day.
            var navPoint = MarkNav(cash, positions, byCompany, day);
            peak = Math.Max(peak, navPoint);
            var dd = peak <= 0 ? 0 : (peak - navPoint) / peak;
            var wigBar = wigSeries?.LastOrDefault(x => x.BarDate <= day);
            var bench = wigEntry is null || wigBar is null || Px(wigEntry) <= 0 ? 1d : Px(wigBar) / Px(wigEntry);
            equity.Add(new AlphaBacktestEquityPoint { RunId = runId, BarDate = day, Equity = navPoint, Cash = cash, Drawdown = dd, BenchmarkEquity = bench });
        }

        return new EngineResult(equity, trades, MetricsJson(equity, request.FillAssumption));
    }

    /// <summary>
    /// Returns false when the company has no bars at all. Otherwise FillEngine resolves the price
    /// from exact-date lookups of the open and of Px, and a missing bar yields null.
    /// </summary>
    private static bool TryFill(string assumption, DateOnly decisionDay, long companyId, Dictionary<long, List<AlphaOhlcvBar>> byCompany, out DateOnly fillDate, out double raw)
    {
        fillDate = decisionDay;
        raw = 0;
        if (!byCompany.TryGetValue(companyId, out var series))
        {
            return false;
        }

        return FillEngine.TryResolveFillPrice(
            assumption,
            decisionDay,
            d => series.FirstOrDefault(x => x.BarDate == d)?.Open,
            d =>
            {
                var b = series.FirstOrDefault(x => x.BarDate == d);
                return b is null ? null : Px(b);
            },
            out fillDate,
            out raw,
            out _);
    }

    /// <summary>
    /// A company counts as listed when some LISTED row for it has not ended before the day and
    /// started on or before it. A SUSPECT row with no end date also counts even if its ListedFrom
    /// is later than the day.
    /// </summary>
    private static bool IsListed(IReadOnlyList<AlphaListingPit> listings, long companyId, DateOnly day)
    {
        return listings.Any(l => l.CompanyId == companyId
            && string.Equals(l.Status, "LISTED", StringComparison.OrdinalIgnoreCase)
            && (l.ListedTo == null || l.ListedTo >= day)
            && (l.ListedFrom <= day || (l.ListedTo == null && string.Equals(l.Quality, "SUSPECT", StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// A position with no bar on or before the day adds 0. Such a holding leaves NAV without being
    /// sold.
    /// </summary>
    private static double MarkNav(double cash, Dictionary<long, double> positions, Dictionary<long, List<AlphaOhlcvBar>> byCompany, DateOnly day)
    {
        var pos = 0d;
        foreach (var (id, qty) in positions)
        {
            if (!byCompany.TryGetValue(id, out var series))
            {
                continue;
            }

            var bar = series.LastOrDefault(x => x.BarDate <= day);
            if (bar is not null)
            {
                pos += qty * Px(bar);
            }
        }

        return cash + pos;
    }

    private static AlphaBacktestTrade Trade(long runId, long companyId, string side, double qty, AlphaFillQuote fill, DateOnly tradeDate, string tag)
        => new()
        {
            RunId = runId,
            CompanyId = companyId,
            Side = side,
            Qty = qty,
            Price = fill.EffectivePrice,
            Fee = fill.Fee,
            TradeDate = tradeDate,
            SignalJson = $"{{\"strategy\":\"{tag}\"}}",
        };

    /// <summary>
    /// The adjusted close is used when present, otherwise the close. This single price drives
    /// marking, benchmarks and returns.
    /// </summary>
    private static double Px(AlphaOhlcvBar bar) => bar.AdjClose ?? bar.Close;

    /// <summary>
    /// Summarises the equity curve as total return, CAGR over calendar days, annualised Sharpe,
    /// maximum drawdown and the absolute gap to WIG. For example, 20,000 rising to 22,000 over 365
    /// days gives a total return of 0.10 and a CAGR of about 0.1001.
    /// </summary>
    private static string MetricsJson(IReadOnlyList<AlphaBacktestEquityPoint> equity, string fill)
    {
        if (equity.Count < 2)
        {
            return "{\"error\":\"insufficient_equity\"}";
        }

        var first = equity[0].Equity;
        var last = equity[^1].Equity;
        var strategyReturn = first <= 0 ? 0 : last / first - 1;
        // At least one calendar day is used, so the exponent in the CAGR stays finite.
        var days = Math.Max(1, equity[^1].BarDate.DayNumber - equity[0].BarDate.DayNumber);
        var years = days / 365.25;
        var cagr = years <= 0 || first <= 0 ? 0 : Math.Pow(last / first, 1 / years) - 1;
        var maxDd = equity.Max(x => x.Drawdown);
        var daily = new List<double>();
        for (var i = 1; i < equity.Count; i++)
        {
            // A step from a non-positive NAV is skipped, since its return would divide by zero or
            // be meaningless.
            if (equity[i - 1].Equity > 0)
            {
                daily.Add(equity[i].Equity / equity[i - 1].Equity - 1);
            }
        }

        var mean = daily.Count == 0 ? 0 : daily.Average();
        // This is the sample standard deviation of daily returns. The Sharpe ratio scales mean
        // over deviation by the square root of 252 and assumes a zero risk-free rate.
        var std = daily.Count < 2 ? 0 : Math.Sqrt(daily.Sum(r => (r - mean) * (r - mean)) / (daily.Count - 1));
        var sharpe = std <= 1e-12 ? 0 : mean / std * Math.Sqrt(252);
        // This is the strategy's final NAV minus what the starting capital would be worth in WIG.
        // For example, first 20,000, benchmark 1.05 and last 22,000 give 1,000.
        var alphaVsWig = last - equity[^1].BenchmarkEquity * first;
        return JsonSerializer.Serialize(new
        {
            total_return = strategyReturn,
            cagr,
            sharpe,
            max_drawdown = maxDd,
            vs_wig_abs = alphaVsWig,
            fill_assumption = fill,
            days = equity.Count,
        });
    }

    /// <summary>
    /// A run without metrics, such as a failed one, is reported with "{}" as its metrics.
    /// </summary>
    private static AlphaBacktestRunSummary Map(AlphaBacktestRun run)
        => new(run.Id, run.StrategyName, run.Status, run.FillAssumption, run.MetricsJson ?? "{}", run.BiasFlagsJson, run.ErrorMessage);

    private sealed record EngineResult(
        List<AlphaBacktestEquityPoint> Equity,
        List<AlphaBacktestTrade> Trades,
        string MetricsJson);
}
