/*
 * Recomputes and stores the current metrics row for one investment portfolio.
 * RefreshPortfolioAsync branches on account type. Bond portfolios go to BondPositionEngine, and
 * manual-valuation portfolios go to UpsertManualMetricsAsync. Equity-refreshable portfolios
 * rebuild their position snapshots from average-cost results, value them at last prices, add
 * dividends and cash, and upsert PortfolioMetricsCurrent. Each writing path calls SaveChangesAsync
 * itself. ComputeManualValuationAsync and LatestManualValuations both take the newest monthly
 * valuation, the latter in memory across many portfolios.
 */
using NorlaVia.Application.Invest;
using Microsoft.EntityFrameworkCore;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Invest;

internal static class PortfolioMetricsEngine
{
    /// <summary>
    /// Returns true only when the equity path ran and saved; the bond and manual branches return
    /// false even when they write metrics.
    /// </summary>
    public static async Task<bool> RefreshPortfolioAsync(BranotoDbContext context, InvestPortfolio portfolio, DateTime now, CancellationToken cancellationToken)
    {
        if (!InvestAccountTypes.IsEquityRefreshable(portfolio.AccountType))
        {
            if (InvestAccountTypes.IsBondPortfolio(portfolio.AccountType))
            {
                await BondPositionEngine.UpsertBondMetricsAsync(context, portfolio, now, cancellationToken);
                return false;
            }
            await UpsertManualMetricsAsync(context, portfolio, now, cancellationToken);
            return false;
        }

        var pos = await PortfolioCalcEngine.CalcPositionsAvgCostAsync(context, portfolio.Id, true, cancellationToken);
        // Old snapshots are removed and new ones added in the same change set, so both are
        // committed together by the SaveChangesAsync at the end.
        List<PortfolioPositionSnapshot> snapshots = await context.PortfolioPositionSnapshots.Where(x => x.PortfolioId == portfolio.Id).ToListAsync(cancellationToken);
        context.PortfolioPositionSnapshots.RemoveRange(snapshots);

        var instruments = new List<int>();
        foreach (var (instrumentId, calc) in pos)
        {
            // Positions with zero or negative shares get no snapshot and are left out of the price
            // lookup.
            if (calc.Shares <= 0) continue;
            instruments.Add(instrumentId);
            context.PortfolioPositionSnapshots.Add(new PortfolioPositionSnapshot
            {
                PortfolioId = portfolio.Id,
                InstrumentId = instrumentId,
                Quantity = calc.Shares,
                AvgCostPerUnit = calc.AvgCost,
                CostBasis = Math.Round(calc.CostBasis, 2),
                RealizedPl = Math.Round(calc.RealizedPl, 2),
                UpdatedAt = now
            });
        }

        var lastPrices = await PortfolioCalcEngine.GetLastPricesAsync(context, instruments, cancellationToken);
        decimal marketValue = 0m, costBasis = 0m, unrealized = 0m, realized = 0m;
        DateOnly? lastPriceDate = null;

        foreach (var (instrumentId, calc) in pos)
        {
            // Realized P/L is summed before the share check, so gains from fully sold positions
            // still count.
            realized += calc.RealizedPl;
            if (calc.Shares <= 0) continue;
            // Cost basis here is Shares times AvgCost, not the CostBasis value stored on the
            // snapshot.
            costBasis += calc.Shares * calc.AvgCost;
            // Holdings without a last price add to cost basis but not to market value or
            // unrealized P/L. For example, 10 shares at avg 50 with close 55 adds 550 to market
            // value and 50 to unrealized.
            if (lastPrices.TryGetValue(instrumentId, out var lp))
            {
                marketValue += calc.Shares * lp.Close;
                unrealized += calc.Shares * (lp.Close - calc.AvgCost);
                // Ends as the newest price date among the priced holdings, or null if none had a
                // price.
                if (lastPriceDate is null || lp.Date > lastPriceDate.Value)
                    lastPriceDate = lp.Date;
            }
        }

        var (dividendsYtd, dividends12m, dividendsTotal) = await CalcDividendsAsync(context, portfolio.Id, now, cancellationToken);
        var cash = await CalcCashBalanceAsync(context, portfolio, cancellationToken);
        var initial = portfolio.InitialValueAmount ?? 0m;
        // NAV stacks the initial value on top of market value and the cash balance.
        var nav = marketValue + cash + initial;
        var totalPl = realized + unrealized + dividendsTotal;

        var metrics = await context.PortfolioMetrics.FirstOrDefaultAsync(x => x.PortfolioId == portfolio.Id, cancellationToken);
        if (metrics is null)
        {
            metrics = new PortfolioMetricsCurrent { PortfolioId = portfolio.Id };
            context.PortfolioMetrics.Add(metrics);
        }
        metrics.AccountType = "EQUITY";
        metrics.PositionsValue = Math.Round(marketValue, 2);
        metrics.PositionsCostBasis = Math.Round(costBasis, 2);
        metrics.UnrealizedPl = Math.Round(unrealized, 2);
        metrics.RealizedPl = Math.Round(realized, 2);
        metrics.DividendsYtdNet = Math.Round(dividendsYtd, 2);
        metrics.Dividends12mNet = Math.Round(dividends12m, 2);
        metrics.DividendsTotalNet = Math.Round(dividendsTotal, 2);
        metrics.CashBalance = Math.Round(cash, 2);
        metrics.InitialValueAmount = Math.Round(initial, 2);
        metrics.NavValue = Math.Round(nav, 2);
        metrics.TotalPl = Math.Round(totalPl, 2);
        metrics.LastPriceDate = lastPriceDate;
        metrics.ComputedAt = now;

        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    private static async Task UpsertManualMetricsAsync(BranotoDbContext context, InvestPortfolio portfolio, DateTime now, CancellationToken cancellationToken)
    {
        // Account types that are neither bond nor manual-valuation leave without writing any
        // metrics.
        if (!InvestAccountTypes.IsManualValuation(portfolio.AccountType)) return;

        var (nav, totalPl, initial) = await ComputeManualValuationAsync(context, portfolio, cancellationToken);
        var metrics = await context.PortfolioMetrics.FirstOrDefaultAsync(x => x.PortfolioId == portfolio.Id, cancellationToken);
        if (metrics is null)
        {
            metrics = new PortfolioMetricsCurrent { PortfolioId = portfolio.Id };
            context.PortfolioMetrics.Add(metrics);
        }

        metrics.AccountType = portfolio.AccountType.ToUpperInvariant();
        // Positions value and NAV both take the valuation, and cost basis takes the initial value,
        // while all equity-only fields are zeroed.
        metrics.PositionsValue = nav;
        metrics.PositionsCostBasis = initial;
        metrics.UnrealizedPl = 0m;
        metrics.RealizedPl = 0m;
        metrics.DividendsYtdNet = 0m;
        metrics.Dividends12mNet = 0m;
        metrics.DividendsTotalNet = 0m;
        metrics.CashBalance = 0m;
        metrics.InitialValueAmount = initial;
        metrics.NavValue = nav;
        metrics.TotalPl = totalPl;
        metrics.LastPriceDate = null;
        metrics.ComputedAt = now;
        await context.SaveChangesAsync(cancellationToken);
    }

    public static async Task<(decimal Nav, decimal TotalPl, decimal InitialValue)> ComputeManualValuationAsync(BranotoDbContext context, InvestPortfolio portfolio, CancellationToken cancellationToken)
    {
        var initial = portfolio.InitialValueAmount ?? 0m;
        // Takes only the value of the row with the greatest YearMonth for this portfolio.
        var latestValue = await context.PortfolioValuations.AsNoTracking()
            .Where(x => x.PortfolioId == portfolio.Id)
            .OrderByDescending(x => x.YearMonth)
            .Select(x => (decimal?)x.ValueAmount)
            .FirstOrDefaultAsync(cancellationToken);

        // With no valuation rows, NAV falls back to the initial value, so total P/L is 0. Initial
        // 1000 with latest 1200 gives total P/L 200.
        var nav = latestValue ?? initial;
        var totalPl = nav - initial;
        return (Math.Round(nav, 2), Math.Round(totalPl, 2), Math.Round(initial, 2));
    }

    /// <summary>
    /// Picks each portfolio's row with the greatest YearMonth by ordinal string order, which
    /// matches time order only if the strings share a fixed-width format. Portfolios with no rows
    /// are absent from the result.
    /// </summary>
    public static Dictionary<int, decimal> LatestManualValuations(IEnumerable<(int PortfolioId, string YearMonth, decimal ValueAmount)> rows)
    {
        return rows
            .GroupBy(x => x.PortfolioId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.YearMonth, StringComparer.Ordinal).First().ValueAmount);
    }

    private static async Task<(decimal Ytd, decimal Last12Months, decimal Total)> CalcDividendsAsync(BranotoDbContext context, int portfolioId, DateTime now, CancellationToken cancellationToken)
    {
        // Each dividend's net amount is multiplied by its own FxRate before summing.
        var divs = await context.InvestDividends.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .Select(x => new { x.PayDate, NetPln = x.Net * x.FxRate })
            .ToListAsync(cancellationToken);

        var yearStart = new DateOnly(now.Year, 1, 1);
        var yearEnd = new DateOnly(now.Year, 12, 31);
        // The 12-month window has only a lower bound, so any later pay date also counts.
        var y12From = DateOnly.FromDateTime(now.Date.AddMonths(-12));
        decimal y = 0m;
        decimal y12 = 0m;
        decimal total = 0m;

        foreach (var d in divs)
        {
            total += d.NetPln;
            // Year-to-date covers the whole calendar year of now, including pay dates after now.
            if (d.PayDate >= yearStart && d.PayDate <= yearEnd)
                y += d.NetPln;
            if (d.PayDate >= y12From)
                y12 += d.NetPln;
        }
        return (y, y12, total);
    }

    private static async Task<decimal> CalcCashBalanceAsync(BranotoDbContext context, InvestPortfolio portfolio, CancellationToken cancellationToken)
    {
        var movs = await context.InvestCashMovements.AsNoTracking()
            .Where(x => x.PortfolioId == portfolio.Id)
            .ToListAsync(cancellationToken);

        decimal balance = 0m;

        foreach (var m in movs)
        {
            // Only WITHDRAW, in any letter case, subtracts; every other movement type adds its
            // converted amount.
            var amt = string.Equals(m.MovementType, "WITHDRAW", StringComparison.OrdinalIgnoreCase)
                ? -(m.Amount * m.FxRate)
                : m.Amount * m.FxRate;
            balance += amt;
        }

        var dividends = await context.InvestDividends.AsNoTracking()
            .Where(x => x.PortfolioId == portfolio.Id && x.Net > 0)
            .ToListAsync(cancellationToken);

        // Positive dividends are added to cash unless a movement note starts with AUTO:DIV: and
        // the dividend id, which keeps a dividend already booked as a movement from counting
        // twice.
        foreach (var d in dividends)
        {
            var prefix = $"AUTO:DIV:{d.Id}";
            if (movs.Any(m => m.Note?.StartsWith(prefix, StringComparison.Ordinal) == true)) continue;
            balance += d.Net * d.FxRate;
        }
        return balance;
    }
}
