/*
 * Builds bond KPI rows for one portfolio from its realized cashflow events, one row per
 * instrument, plus a grand-total row. ForPortfolioAsync reads the events and their instruments
 * from the database and sums the absolute event amounts into six buckets for each instrument. It
 * then passes the rows to MergeSeriesZeroNoise. That method folds rows whose series is blank or
 * "0" into a sibling row with the same bond code, which PickMergeTarget chooses. It then drops
 * rows with nothing worth showing and sorts what remains. The total is summed from the cleaned
 * rows, so dropped rows do not count toward it.
 */
using System.Linq.Expressions;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>KPI obligacji per instrument — z importowanych zdarzeń cashflow.</summary>
internal static class BondKpiEngine
{
    public static async Task<BondKpiResult> ForPortfolioAsync(
        BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        // Tylko zrealizowane zdarzenia — to są faktyczne flow-y gotówkowe
        var events = await context.BondEvents.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.Status == "REALIZED")
            .ToListAsync(cancellationToken);

        // Only instruments that have realized events are loaded, keyed by id for the lookup inside
        // the loop.
        var instrumentIds = events.Select(e => e.InstrumentId).Distinct().ToList();
        var instruments = await context.InvestInstruments.AsNoTracking()
            .Where(x => instrumentIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        var rows = new List<BondKpiRow>();
        foreach (var group in events.GroupBy(e => e.InstrumentId))
        {
            // Events whose instrument id has no matching instrument are left out of both the rows
            // and the total.
            if (!instruments.TryGetValue(group.Key, out var instr)) continue;

            decimal bought = 0, redeemedPrincipal = 0, interest = 0, payout = 0, tax = 0, fee = 0;
            foreach (var ev in group)
            {
                // The stored sign is discarded, so every bucket only grows; an amount of -1000
                // adds 1000.
                var amt = Math.Abs(ev.Amount);
                // Types not listed here match no case and are not counted in any bucket.
                switch (ev.NormalizedType)
                {
                    case "BUY_EXEC":
                        bought += amt;
                        break;
                    case "REDEEM_EARLY_PRINCIPAL":
                    case "REDEEM_MATURITY_PRINCIPAL":
                        redeemedPrincipal += amt;
                        break;
                    case "INTEREST":
                    case "INTEREST_ACCRUAL":
                        interest += amt;
                        break;
                    case "PAYOUT":
                        payout += amt;
                        break;
                    case "TAX_WITHHOLDING":
                        tax += amt;
                        break;
                    case "FEE":
                        fee += amt;
                        break;
                }
            }

            rows.Add(new BondKpiRow(
                instr.Id,
                instr.BondCode ?? string.Empty,
                instr.BondSeries,
                instr.Symbol,
                Math.Round(bought, 2),
                Math.Round(redeemedPrincipal, 2),
                Math.Round(interest, 2),
                Math.Round(payout, 2),
                Math.Round(tax, 2),
                Math.Round(fee, 2)));
        }

        // Runs before the total is built, so the total matches exactly the rows that are returned.
        rows = MergeSeriesZeroNoise(rows);

        // RAZEM
        var total = new BondKpiRow(
            0, "RAZEM", null, string.Empty,
            Math.Round(rows.Sum(i => i.BoughtValue), 2),
            Math.Round(rows.Sum(i => i.RedeemedValue), 2),
            Math.Round(rows.Sum(i => i.InterestValue), 2),
            Math.Round(rows.Sum(i => i.PayoutValue), 2),
            Math.Round(rows.Sum(i => i.TaxValue), 2),
            Math.Round(rows.Sum(i => i.FeeValue), 2));
        return new BondKpiResult(rows, total);
    }

    /// <summary>
    /// Łączy jednowierszowe pozycje bez serii (np. oddzielony wiersz z DST)
    /// z istniejącymi pozycjami tej samej obligacji — eliminuje widoczne sztuczne rozbicia KPI.
    /// </summary>
    private static List<BondKpiRow> MergeSeriesZeroNoise(List<BondKpiRow> items)
    {
        // Each row keeps its position so that merges can write back into the result list by index.
        // Rows with a blank bond code are never grouped, so they are never merged.
        var groups = items
            .Select((item, index) => (item, index))
            .Where(x => !string.IsNullOrWhiteSpace(x.item.BondCode))
            .GroupBy(x => x.item.BondCode!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var mergedIntoTarget = new HashSet<int>();
        var result = items.ToList();

        foreach (var g in groups)
        {
            var orphanIndexes = new List<int>();
            var targets = new List<int>();
            foreach (var (item, index) in g)
            {
                var normalizedSeries = (item.BondSeries ?? string.Empty).Trim();
                // A series of "0" is treated the same as a missing series.
                var noSeries = normalizedSeries is "" or "0";
                if (noSeries) orphanIndexes.Add(index);
                else targets.Add(index);
            }

            if (orphanIndexes.Count == 0) continue;
            var target = PickMergeTarget(result, targets, orphanIndexes);
            if (!target.HasValue) continue;

            foreach (var orphanIndex in orphanIndexes)
            {
                // If the group has no series-bearing row, the first orphan becomes the target and
                // absorbs the others; it is never added to itself.
                if (orphanIndex == target.Value) continue;
                var merged = result[target.Value];
                var orphan = result[orphanIndex];
                // Example: "EDO" series "0124" with bought 1000, plus an orphan "EDO" series "0"
                // with interest 15, becomes one "0124" row with bought 1000 and interest 15.
                result[target.Value] = merged with
                {
                    BoughtValue = Math.Round(merged.BoughtValue + orphan.BoughtValue, 2),
                    RedeemedValue = Math.Round(merged.RedeemedValue + orphan.RedeemedValue, 2),
                    InterestValue = Math.Round(merged.InterestValue + orphan.InterestValue, 2),
                    PayoutValue = Math.Round(merged.PayoutValue + orphan.PayoutValue, 2),
                    TaxValue = Math.Round(merged.TaxValue + orphan.TaxValue, 2),
                    FeeValue = Math.Round(merged.FeeValue + orphan.FeeValue, 2)
                };
                // Rows at these indexes are skipped during cleanup because their values now live
                // in the target row.
                mergedIntoTarget.Add(orphanIndex);
            }
        }

        var cleaned = new List<BondKpiRow>();
        for (var i = 0; i < result.Count; i++)
        {
            if (mergedIntoTarget.Contains(i)) continue;
            var row = result[i];
            // A row with no positive value in any of the six buckets is dropped. A row without a
            // series is also dropped when it carries only tax or fee.
            var hasFinancialData = row.BoughtValue > 0 || row.RedeemedValue > 0
                || row.InterestValue > 0 || row.PayoutValue > 0;
            if (!hasFinancialData && row.TaxValue <= 0 && row.FeeValue <= 0) continue;
            var noSeries = (row.BondSeries ?? string.Empty).Trim() is "" or "0";
            if (noSeries && !hasFinancialData) continue;
            cleaned.Add(row);
        }

        // Rows are sorted by bond code and then by series; a null series sorts before any non-null
        // series with the same code.
        return cleaned.OrderBy(x => x.BondCode).ThenBy(x => x.BondSeries).ToList();
    }

    private static int? PickMergeTarget(
        List<BondKpiRow> items, List<int> targets, List<int> orphans)
    {
        int? best = null;
        // Starting below zero means the first target always qualifies, because bought values are
        // non-negative after Math.Abs. The strict comparison keeps the earliest target when two
        // are tied.
        decimal bestWeight = -1m;
        foreach (var ti in targets)
        {
            if (items[ti].BoughtValue > bestWeight)
            {
                bestWeight = items[ti].BoughtValue;
                best = ti;
            }
        }

        // Falls back to the first orphan only when the group has no series-bearing rows, so
        // merging still collapses the orphans into a single row.
        return best ?? (orphans.Count > 0 ? orphans[0] : null);
    }
}
