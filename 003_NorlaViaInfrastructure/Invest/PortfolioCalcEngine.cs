using Microsoft.EntityFrameworkCore;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Shares, average cost and cost basis describe the open position. RealizedPl and CostSold
/// accumulate across sales.
/// </summary>
internal sealed record PositionCalc(
    long Shares, decimal AvgCost, decimal CostBasis,
    decimal RealizedPl, decimal CostSold);

internal sealed record LastPrice(decimal Close, DateOnly Date);

/// <summary>
/// Wspólny silnik obliczeniowy portfela inwestycji (jeden punk prawdy o stanie pozycji,
/// mirror stanu_portfela_atv3_v19.html). Używany przez wszystkie endpointy /api/investments/portfolio/*,
/// żeby KPI / pozycje / wykres / eksport dziennika liczyły dokładnie to samo.
/// </summary>
internal static class PortfolioCalcEngine
{
    /// <summary>
    /// Pozycje 'jak po wczytaniu pliku' (clean state = poz. początkowe + transakcje),
    /// z realized P/L po średniej (mirror HTML calc(includeClosed=true)).
    ///
    /// <paramref name="includeFeesInCost"/> = true (domyślnie) — przybliżenie FIFO/LIFO z prowizjami w koszt
    /// (kompatybilność wsteczna ze wszystkimi endpointami). false — średnia ważona bez prowizji, pary z HTML.
    /// </summary>
    public static async Task<Dictionary<int, PositionCalc>> CalcPositionsAvgCostAsync(
        BranotoDbContext context, int portfolioId, bool includeClosed, CancellationToken cancellationToken,
        bool includeFeesInCost = true)
    {
        var pos = new Dictionary<int, PositionCalc>();

        var initialPositions = await context.PortfolioInitialPositions.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .ToListAsync(cancellationToken);
        foreach (var ip in initialPositions)
        {
            // Initial positions with no instrument or no quantity are skipped. A later row for the
            // same instrument overwrites an earlier one.
            if (ip.InstrumentId <= 0 || ip.Quantity <= 0) continue;
            pos[ip.InstrumentId] = new PositionCalc(
                ip.Quantity, ip.AvgCostPerUnit,
                ip.Quantity * ip.AvgCostPerUnit, 0m, 0m);
        }

        // Ordering by date, then Id, makes the average-cost replay deterministic for trades on the
        // same day.
        var txns = await context.InvestTransactions.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .OrderBy(x => x.TradeDate).ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);

        foreach (var t in txns)
        {
            long shares = t.Qty;
            // A trade on an instrument with no prior position starts from an empty one.
            var p = pos.GetValueOrDefault(t.InstrumentId) ?? new PositionCalc(0, 0m, 0m, 0m, 0m);
            // Opcjonalne wyłączenie prowizji z ceny nabycia (zgodne z LIFO/FIFO, bez zniekształcenia avgCost).
            decimal feeInCost = includeFeesInCost ? t.Fee : 0m;

            // Any side other than BUY is treated as a sale.
            if (string.Equals(t.Side, "BUY", StringComparison.OrdinalIgnoreCase))
            {
                // Example: 10 @ 100 with fee 5 gives basis 1005 and avg 100.5. Adding 10 @ 110
                // with fee 5 gives basis 2110, 20 shares and avg 105.5.
                decimal txCost = shares * t.Price + feeInCost;
                long newShares = p.Shares + shares;
                decimal newBasis = p.CostBasis + txCost;
                pos[t.InstrumentId] = p with
                {
                    Shares = newShares,
                    CostBasis = newBasis,
                    AvgCost = newShares > 0 ? newBasis / newShares : 0m
                };
            }
            else
            {
                // The fee reduces proceeds, and the cost of the shares sold is taken at the
                // average. Example: selling 5 @ 120 with fee 5 from avg 105.5 gives proceeds 595,
                // cost 527.5 and P/L 67.5, with the average unchanged.
                decimal proceeds = shares * t.Price - feeInCost;
                decimal costOfSold = shares * p.AvgCost;
                long newShares = p.Shares - shares;
                decimal basisReduction = p.CostBasis - costOfSold;
                decimal pl = p.RealizedPl + (proceeds - costOfSold);
                decimal costSold = p.CostSold + costOfSold;
                // Selling down to zero or below resets to a flat position. Realized P/L and
                // CostSold are kept, and negative shares are never carried.
                if (newShares <= 0)
                {
                    pos[t.InstrumentId] = new PositionCalc(0, 0m, 0m, pl, costSold);
                }
                else
                {
                    pos[t.InstrumentId] = new PositionCalc(
                        newShares, basisReduction / newShares, basisReduction, pl, costSold);
                }
            }
        }

        if (!includeClosed)
        {
            // Dropping closed positions also drops their realized P/L from the result.
            foreach (var k in pos.Keys.Where(k => pos[k].Shares <= 0).ToList()) pos.Remove(k);
        }

        return pos;
    }

    /// <summary>Ostatnia znana cena zamknięcia per instrument (Stooq > Yahoo > Bankier, jak w HTML).</summary>
    public static async Task<Dictionary<int, LastPrice>> GetLastPricesAsync(
        BranotoDbContext context, IReadOnlyCollection<int> instrumentIds, CancellationToken cancellationToken)
    {
        // An empty id list returns early without a query.
        if (instrumentIds.Count == 0)
        {
            return new Dictionary<int, LastPrice>();
        }

        // Only these three sources count. The newest date wins; on the same date stooq beats yahoo
        // beats bankier; then the latest fetch wins.
        var prices = await context.InvestPrices.AsNoTracking()
            .Where(x => instrumentIds.Contains(x.InstrumentId) && (x.Source == "stooq" || x.Source == "yahoo" || x.Source == "bankier"))
            .OrderByDescending(x => x.PriceDate)
            .ThenBy(x => x.Source == "stooq" ? 0 : x.Source == "yahoo" ? 1 : 2)
            .ThenByDescending(x => x.FetchedAt)
            .ToListAsync(cancellationToken);

        var result = new Dictionary<int, LastPrice>();
        foreach (var price in prices)
        {
            // Because of the ordering, the first row seen per instrument is the chosen price.
            if (!result.ContainsKey(price.InstrumentId))
            {
                result[price.InstrumentId] = new LastPrice(price.ClosePrice, price.PriceDate);
            }
        }
        return result;
    }
}
