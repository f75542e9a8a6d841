using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

internal static partial class PortfolioTimeseriesEngine
{
    /// <summary>
    /// Portfel obligacji na każdy dzień osi, wzorem <see cref="BondPositionEngine.UpsertBondMetricsAsync"/> (dzień bieżący):
    /// liczba sztuk ze zrealizowanych zdarzeń (zakup − wykupy), wartość sztuki = 100 PLN nominału + narosłe
    /// odsetki na 1 szt. z <c>bond_interest_cache</c> (ostatnia wartość na dzień lub wcześniej, dla partii
    /// z datą pierwszego zakupu), do tego gotówka i wartość początkowa. P/L = narosłe + odsetki − podatek − opłaty.
    /// Różnice: kod obligacji tylko z <c>BondCode</c> instrumentu, pomijane wpisy cache bez odsetek, gotówka bez
    /// ruchów AUTO:TRX/AUTO:DIV i bez kursu walut, zaokrąglenie dopiero na sumach.
    /// </summary>
    private static async Task<InvestTimeseriesResult> BondSeriesAsync(
        BranotoDbContext context,
        InvestPortfolio portfolio,
        List<DateOnly> dates,
        int rangeDays,
        CancellationToken cancellationToken)
    {
        int portfolioId = portfolio.Id;
        decimal initial = portfolio.InitialValueAmount ?? 0m;

        // The cursor ei walks this list once along the axis, so it must stay sorted by date. Id
        // breaks ties, so same-day events apply in a fixed order.
        var events = await context.BondEvents
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.Status == "REALIZED")
            .OrderBy(x => x.EventDate).ThenBy(x => x.Id)
            .Select(x => new { x.InstrumentId, x.EventDate, x.NormalizedType, x.Qty, x.Amount, x.FxRate })
            .ToListAsync(cancellationToken);
        var instrumentIds = events.Select(x => x.InstrumentId).Distinct().ToList();
        var bondCodes = await context.InvestInstruments
            .AsNoTracking()
            .Where(x => instrumentIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => (x.BondCode ?? string.Empty).Trim().ToUpperInvariant(), cancellationToken);
        // Ascending AsOfDate is required because LatestBondAccrued stops at the first entry later
        // than the day. Rows without accrued interest never reach a timeline.
        var caches = await context.BondInterestCaches
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.AccruedInterestPer1 != null)
            .OrderBy(x => x.AsOfDate)
            .Select(x => new { x.BondCode, x.PurchaseDate, x.AsOfDate, Accrued = x.AccruedInterestPer1!.Value })
            .ToListAsync(cancellationToken);

        // Oś czasu narosłych odsetek per instrument (partia z datą pierwszego zakupu).
        var accruedTimelines = new Dictionary<int, List<(DateOnly Date, decimal Amount)>>();
        foreach (var instrumentId in instrumentIds)
        {
            // Null when the instrument has no BuyExec event. Its timeline then stays empty and its
            // pieces count at nominal only.
            var firstBuy = events
                .Where(x => x.InstrumentId == instrumentId && x.NormalizedType == BondEventTypes.BuyExec)
                .Select(x => (DateOnly?)x.EventDate)
                .Min();
            var code = bondCodes.GetValueOrDefault(instrumentId, string.Empty);
            accruedTimelines[instrumentId] = caches
                .Where(x => firstBuy is not null && x.PurchaseDate == firstBuy && x.BondCode == code)
                .Select(x => (x.AsOfDate, x.Accrued))
                .ToList();
        }

        var cash = await CashEventsAsync(context, portfolioId, cancellationToken);
        var qty = new Dictionary<int, long>();
        decimal rollingCash = 0m;
        decimal realized = 0m;
        int ei = 0;
        int ci = 0;
        var points = new List<InvestTimeseriesPoint>(dates.Count);
        foreach (var date in dates)
        {
            while (ei < events.Count && events[ei].EventDate <= date)
            {
                var e = events[ei];
                // The stored sign is ignored; the event type alone decides whether the amount
                // raises or lowers realized P/L.
                var amount = Math.Abs(e.Amount * e.FxRate);
                switch (e.NormalizedType)
                {
                    case BondEventTypes.BuyExec:
                        // A missing Qty counts as zero pieces.
                        qty[e.InstrumentId] = qty.GetValueOrDefault(e.InstrumentId) + (e.Qty ?? 0);
                        break;
                    case BondEventTypes.RedeemEarlyQty:
                    case BondEventTypes.RedeemMaturityQty:
                        qty[e.InstrumentId] = qty.GetValueOrDefault(e.InstrumentId) - (e.Qty ?? 0);
                        break;
                    case BondEventTypes.Interest:
                        realized += amount;
                        break;
                    case BondEventTypes.TaxWithholding:
                    case BondEventTypes.Fee:
                        realized -= amount;
                        break;
                }

                ei++;
            }

            while (ci < cash.Count && cash[ci].Date <= date)
            {
                rollingCash += cash[ci].Cash;
                ci++;
            }

            decimal positions = 0m;
            decimal accruedTotal = 0m;
            foreach (var (instrumentId, count) in qty)
            {
                // Fully redeemed instruments stay in the dictionary with 0 and are skipped here.
                if (count == 0)
                {
                    continue;
                }

                // Days before the batch's first cache entry get no accrued part.
                var accrued = LatestBondAccrued(accruedTimelines[instrumentId], date) ?? 0m;
                positions += count * (BondPositionEngine.NominalPrice + accrued);
                accruedTotal += count * accrued;
            }

            // Rounding happens only on the sums, so NAV can differ by a cent from the rounded
            // positions plus the rounded cash.
            points.Add(new InvestTimeseriesPoint(
                date,
                Round2(positions + rollingCash + initial),
                Round2(accruedTotal + realized),
                Round2(positions),
                Round2(rollingCash + initial)));
        }

        return new InvestTimeseriesResult(portfolioId, portfolio.BaseCurrency, rangeDays, points);
    }
}
