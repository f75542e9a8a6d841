/*
 * Builds day-by-day portfolio value series for investment accounts, either for one portfolio or
 * summed across the account in PLN. A range string becomes a daily date axis ending today. Each
 * portfolio's canonical account type then picks one of three builders. Equity portfolios replay
 * trades, cash movements and dividends in date order against a moving-average cost ledger and
 * price positions at the latest known close. Manual-valuation portfolios step through monthly
 * valuations. The account total converts and adds up the per-portfolio series point by point.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Oblicza dzienną serię wartości portfela.
///
/// Konta giełdowe: pozycje odtwarzane z transakcji (BUY zwiększa pozycję i koszt,
/// SELL zdejmuje koszt po średniej cenie nabycia) i wyceniane dziennymi zamknięciami.
/// Instrument bez notowania w danym dniu wycenia się po ostatnim znanym zamknięciu
/// (carry-forward).
///
/// Konta z wyceną ręczną: seria kroczy po miesięcznych wycenach z carry-forward.
/// Konto bez wyceny zwraca serię zerową.
/// </summary>
internal static partial class PortfolioTimeseriesEngine
{
    /// <summary>
    /// Upper bound on axis length in days, used both for "all" and as the clamp ceiling in
    /// ParseRange.
    /// </summary>
    private const int MaxDays = 3650; // 10 lat

    public static async Task<InvestTimeseriesResult> ForPortfolioAsync(
        BranotoDbContext context,
        InvestPortfolio portfolio,
        string range,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        // The axis runs from minDate to today inclusive, so it has rangeDays + 1 points. For
        // example, "30" yields 31 dates.
        var (minDate, rangeDays) = ParseRange(range, today);
        var dates = DateAxis(minDate, today);

        // Type checks run on the canonical form, so bond portfolios are tested before the
        // manual-valuation branch and everything else falls through to the equity path.
        string type = InvestAccountTypes.Canonical(portfolio.AccountType);

        if (InvestAccountTypes.IsBondPortfolio(type))
        {
            return await BondSeriesAsync(context, portfolio, dates, rangeDays, cancellationToken);
        }

        if (InvestAccountTypes.IsManualValuation(type))
        {
            return await ManualValuationSeriesAsync(context, portfolio, dates, rangeDays, cancellationToken);
        }

        return await EquitySeriesAsync(context, portfolio, dates, rangeDays, cancellationToken);
    }

    /// <summary>Suma serii wszystkich portfeli poza obligacyjnymi i OFE, w PLN.</summary>
    public static async Task<InvestAccountTimeseriesResult> ForAccountAsync(
        BranotoDbContext context,
        TransactionFxConverter fxConverter,
        string range,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        var (minDate, rangeDays) = ParseRange(range, today);
        var dates = DateAxis(minDate, today);

        var totalNav = new decimal[dates.Count];
        var totalPl = new decimal[dates.Count];

        // Ordering by name and then id fixes the order of the returned datasets.
        var portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .OrderBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(cancellationToken);
        // Rates are requested only for each base currency at the two ends of the axis, while
        // Convert is called below with every axis date.
        var rates = await fxConverter.LoadAsync(
            portfolios.SelectMany(p => new[] { (p.BaseCurrency, minDate), (p.BaseCurrency, today) }), "PLN", cancellationToken);

        var datasets = new List<InvestAccountTimeseriesDataset>();
        foreach (var portfolio in portfolios)
        {
            string type = InvestAccountTypes.Canonical(portfolio.AccountType);
            // Bond and OFE portfolios are left out of both the totals and the datasets.
            if (InvestAccountTypes.IsBondPortfolio(type)
                || string.Equals(type, "OFE", StringComparison.Ordinal))
            {
                continue;
            }

            // Rebuilds each portfolio with the same range and today, so its points line up index
            // by index with this method's axis.
            var series = await ForPortfolioAsync(context, portfolio, range, today, cancellationToken);

            var navs = new List<decimal>(dates.Count);
            for (int i = 0; i < dates.Count; i++)
            {
                // Indexes past the end of a shorter series count as zero rather than throwing.
                decimal nav = i < series.Points.Count ? rates.Convert(series.Points[i].Nav, portfolio.BaseCurrency, "PLN", dates[i]) : 0m;
                decimal pl = i < series.Points.Count ? rates.Convert(series.Points[i].Pl, portfolio.BaseCurrency, "PLN", dates[i]) : 0m;
                navs.Add(Round2(nav));
                // Totals add the unrounded converted values and are rounded once at the end, so a
                // total may differ by a cent from the sum of the rounded per-portfolio navs.
                totalNav[i] += nav;
                totalPl[i] += pl;
            }

            datasets.Add(new InvestAccountTimeseriesDataset(portfolio.Id, portfolio.Name, navs));
        }

        return new InvestAccountTimeseriesResult(
            Currency: "PLN",
            RangeDays: rangeDays,
            Dates: dates,
            TotalNav: totalNav.Select(Round2).ToList(),
            TotalPl: totalPl.Select(Round2).ToList(),
            Datasets: datasets);
    }

    /// <summary>
    /// Maps the range text to a day count. "all" and "0" give MaxDays, while unparsable or negative
    /// text gives 365. The result is then clamped to 3..MaxDays, so "1" becomes 3 and "5000"
    /// becomes 3650.
    /// </summary>
    public static (DateOnly MinDate, int RangeDays) ParseRange(string range, DateOnly today)
    {
        string normalized = range.Trim().ToLowerInvariant();

        int rangeDays;
        if (normalized is "all" or "0")
        {
            rangeDays = MaxDays;
        }
        else if (!int.TryParse(normalized, out rangeDays) || rangeDays <= 0)
        {
            rangeDays = 365;
        }

        rangeDays = Math.Clamp(rangeDays, 3, MaxDays);

        return (today.AddDays(-rangeDays), rangeDays);
    }

    private static List<DateOnly> DateAxis(DateOnly minDate, DateOnly today)
    {
        var dates = new List<DateOnly>();
        // Inclusive at both ends. If minDate is after today the list is empty.
        for (var d = minDate; d <= today; d = d.AddDays(1))
        {
            dates.Add(d);
        }

        return dates;
    }

    private static async Task<InvestTimeseriesResult> EquitySeriesAsync(
        BranotoDbContext context,
        InvestPortfolio portfolio,
        List<DateOnly> dates,
        int rangeDays,
        CancellationToken cancellationToken)
    {
        int portfolioId = portfolio.Id;
        decimal initial = portfolio.InitialValueAmount ?? 0m;

        var transactions = await context.InvestTransactions
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .OrderBy(x => x.TradeDate).ThenBy(x => x.Id)
            .Select(x => new { x.InstrumentId, x.Side, x.TradeDate, x.Qty, x.Price, x.Fee })
            .ToListAsync(cancellationToken);

        // Ids of zero or below get no prices, so those positions still move cash but never add
        // market value.
        var instrumentIds = transactions.Select(x => x.InstrumentId).Distinct().Where(id => id > 0).ToList();

        // The fallback only matters for an empty axis, which the clamp in ParseRange does not
        // produce.
        var minDate = dates.Count > 0 ? dates[0] : DateOnly.FromDateTime(DateTime.UtcNow.Date);
        // Closes load only from the axis start, so carry-forward cannot reach a close dated
        // earlier. A held instrument adds nothing until its first close inside the range.
        var prices = await LoadDailyPricesAsync(context, instrumentIds, minDate, cancellationToken);

        var cash = await CashEventsAsync(context, portfolioId, cancellationToken);

        var dividends = await context.InvestDividends
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .OrderBy(x => x.PayDate).ThenBy(x => x.Id)
            .Select(x => new { x.PayDate, x.Net })
            .ToListAsync(cancellationToken);

        // Ledger średniego kosztu: (ilość, średni koszt, koszt łączny). BUY dokłada
        // koszt z opłatą, SELL zdejmuje koszt sprzedanych sztuk po średniej.
        var ledger = new Dictionary<int, (long Qty, decimal AvgCost, decimal TotalCost)>();
        // Cursors into the three date-sorted lists. Each advances monotonically as the day loop
        // moves forward, so every event is applied exactly once, on the first axis day on or after
        // its date.
        int ti = 0;
        int ci = 0;
        int di = 0;
        decimal rollingCash = 0m;
        // Capital starts at the initial value and tracks only deposits and withdrawals, making it
        // the baseline that P/L is measured against.
        decimal rollingCapital = initial;
        var lastPrice = new Dictionary<int, decimal>();

        var points = new List<InvestTimeseriesPoint>(dates.Count);

        foreach (var date in dates)
        {
            while (ti < transactions.Count && transactions[ti].TradeDate <= date)
            {
                var t = transactions[ti];
                long qty = t.Qty;
                if (!ledger.TryGetValue(t.InstrumentId, out var pos))
                {
                    pos = (0, 0m, 0m);
                }

                if (string.Equals(t.Side, "BUY", StringComparison.OrdinalIgnoreCase))
                {
                    // Worked example: buying 10 at 40 with a fee of 5 gives a total of 405. Cash
                    // drops by 405 and the ledger becomes quantity 10, average 40.5, cost 405.
                    decimal total = (qty * t.Price) + t.Fee;
                    long newQty = pos.Qty + qty;
                    decimal newTotalCost = pos.TotalCost + total;
                    ledger[t.InstrumentId] = (
                        newQty,
                        newQty > 0 ? newTotalCost / newQty : 0m,
                        newTotalCost);
                    rollingCash -= total;
                }
                else // SELL
                {
                    // Continuing the example: selling 4 at 50 with a fee of 2 removes 162 of cost
                    // and adds 198 to cash. That leaves quantity 6, cost 243 and an unchanged
                    // average of 40.5.
                    decimal removedCost = qty * pos.AvgCost;
                    decimal proceeds = (qty * t.Price) - t.Fee;
                    long remainingQty = pos.Qty - qty;
                    // Selling as many or more than is held resets the position to zero instead of
                    // going negative.
                    if (remainingQty <= 0)
                    {
                        ledger[t.InstrumentId] = (0, 0m, 0m);
                    }
                    else
                    {
                        decimal remainingCost = pos.TotalCost - removedCost;
                        ledger[t.InstrumentId] = (
                            remainingQty,
                            remainingCost / remainingQty,
                            remainingCost);
                    }

                    rollingCash += proceeds;
                }

                ti++;
            }

            while (ci < cash.Count && cash[ci].Date <= date)
            {
                rollingCash += cash[ci].Cash;
                rollingCapital += cash[ci].Capital;
                ci++;
            }

            while (di < dividends.Count && dividends[di].PayDate <= date)
            {
                rollingCash += dividends[di].Net;
                di++;
            }

            // carry-forward: najpóźniejsze znane zamknięcie na lub przed dniem
            foreach (int id in instrumentIds)
            {
                if (prices.TryGetValue(id, out var series) && series.TryGetValue(date, out decimal close))
                {
                    lastPrice[id] = close;
                }
            }

            decimal marketValue = 0m;
            foreach (var (instrumentId, pos) in ledger)
            {
                if (pos.Qty > 0 && lastPrice.TryGetValue(instrumentId, out decimal price))
                {
                    marketValue += pos.Qty * price;
                }
            }

            // Continuing with an initial value of 1000, a deposit of 500 and a close of 45: market
            // value 450 plus cash 95 plus 1000 gives a nav of 1545. Capital is 1500, so P/L is 45.
            decimal nav = marketValue + rollingCash + initial;
            decimal pl = nav - rollingCapital;

            points.Add(new InvestTimeseriesPoint(
                date,
                Round2(nav),
                Round2(pl),
                Round2(marketValue),
                Round2(rollingCash + initial)));
        }

        return new InvestTimeseriesResult(portfolioId, portfolio.BaseCurrency, rangeDays, points);
    }

    private static async Task<InvestTimeseriesResult> ManualValuationSeriesAsync(
        BranotoDbContext context,
        InvestPortfolio portfolio,
        List<DateOnly> dates,
        int rangeDays,
        CancellationToken cancellationToken)
    {
        int portfolioId = portfolio.Id;
        decimal initial = portfolio.InitialValueAmount ?? 0m;

        // Wyceny trzymają rok-miesiąc ("2026-07"), nie datę dzienną: wycena trafia
        // na koniec swojego miesiąca i jest przenoszona do następnej (carry-forward).
        var valuations = await context.PortfolioValuations
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .OrderBy(x => x.YearMonth)
            .Select(x => new { x.YearMonth, x.ValueAmount })
            .ToListAsync(cancellationToken);

        var byDate = new Dictionary<DateOnly, decimal>();
        var byMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var v in valuations)
        {
            // Keeps only well-formed YYYY-MM keys with a month of 1–12. Anything else is silently
            // skipped.
            if (v.YearMonth.Length != 7
                || !int.TryParse(v.YearMonth.AsSpan(0, 4), out int vy)
                || !int.TryParse(v.YearMonth.AsSpan(5, 2), out int vm)
                || vm < 1 || vm > 12)
            {
                continue;
            }

            // byMonth feeds the current-month override below, while byDate holds the month-end
            // points used for carry-forward.
            byMonth[v.YearMonth] = v.ValueAmount;
            // Punkt serii w końcu miesiąca wyceny (carry-forward do następnej wyceny).
            byDate[new DateOnly(vy, vm, DateTime.DaysInMonth(vy, vm))] = v.ValueAmount;
        }

        // Bieżący, niedokończony miesiąc osi: jego wycena obowiązuje od początku miesiąca.
        string? currentMonth = null;
        if (dates.Count > 0)
        {
            var last = dates[^1];
            var endOfLastMonth = new DateOnly(last.Year, last.Month, DateTime.DaysInMonth(last.Year, last.Month));
            // Only an axis ending before its month's last day counts as an unfinished month.
            if (last < endOfLastMonth)
            {
                currentMonth = $"{last.Year:D4}-{last.Month:D2}";
            }
        }

        // A positive initial value seeds the series. Without one, days before the first valuation
        // show zero.
        decimal? current = initial > 0 ? initial : null;
        // Valuations dated before the axis start are applied in date order, so the last one before
        // the first axis day carries into the series.
        foreach (var kv in byDate.Where(p => dates.Count > 0 && p.Key < dates[0]).OrderBy(p => p.Key)) current = kv.Value;
        var points = new List<InvestTimeseriesPoint>(dates.Count);
        foreach (var date in dates)
        {
            if (byDate.TryGetValue(date, out decimal byMonthValue))
            {
                current = byMonthValue;
            }

            decimal nav = current ?? 0m;
            // Every axis day in the unfinished last month shows that month's valuation, if it has
            // one, overriding the carried value from the previous month end.
            if (currentMonth is not null
                && date.Year == dates[^1].Year
                && date.Month == dates[^1].Month
                && byMonth.TryGetValue(currentMonth, out decimal currentValue))
            {
                nav = currentValue;
            }

            nav = Round2(nav);
            // Manual portfolios report the whole nav as market value and zero cash. P/L is
            // measured against the initial value only.
            points.Add(new InvestTimeseriesPoint(
                date,
                nav,
                Round2(nav - initial),
                nav,
                0m));
        }

        return new InvestTimeseriesResult(portfolioId, portfolio.BaseCurrency, rangeDays, points);
    }

    private static async Task<Dictionary<int, Dictionary<DateOnly, decimal>>> LoadDailyPricesAsync(
        BranotoDbContext context,
        List<int> instrumentIds,
        DateOnly minDate,
        CancellationToken cancellationToken)
    {
        if (instrumentIds.Count == 0)
        {
            return new Dictionary<int, Dictionary<DateOnly, decimal>>();
        }

        var rows = await context.InvestPrices
            .AsNoTracking()
            .Where(x => instrumentIds.Contains(x.InstrumentId)
                && x.PriceDate >= minDate
                && (x.Source == "stooq" || x.Source == "yahoo" || x.Source == "bankier"))
            .OrderBy(x => x.PriceDate)
            .ThenBy(x => x.Source == "stooq" ? 0 : x.Source == "yahoo" ? 1 : 2)
            .Select(x => new { x.InstrumentId, x.PriceDate, x.ClosePrice, x.Source })
            .ToListAsync(cancellationToken);

        var result = new Dictionary<int, Dictionary<DateOnly, decimal>>();
        foreach (var row in rows)
        {
            if (!result.TryGetValue(row.InstrumentId, out var series))
            {
                series = new Dictionary<DateOnly, decimal>();
                result[row.InstrumentId] = series;
            }

            if (!series.ContainsKey(row.PriceDate))
            {
                series[row.PriceDate] = row.ClosePrice; // priorytet stooq poprzez order by
            }
        }

        return result;
    }

    private static async Task<List<(DateOnly Date, decimal Cash, decimal Capital)>> CashEventsAsync(
        BranotoDbContext context,
        int portfolioId,
        CancellationToken cancellationToken)
    {
        var movements = await context.InvestCashMovements
            .AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .OrderBy(x => x.MovementDate).ThenBy(x => x.Id)
            .Select(x => new { x.MovementDate, x.MovementType, x.Amount, x.Note })
            .ToListAsync(cancellationToken);

        var result = new List<(DateOnly Date, decimal Cash, decimal Capital)>();
        foreach (var movement in movements)
        {
            // Movements tagged as generated from a trade or dividend are skipped because those
            // amounts already reach cash through the ledger and dividend loops.
            if (movement.Note is not null
                && (movement.Note.StartsWith("AUTO:TRX:", StringComparison.Ordinal)
                    || movement.Note.StartsWith("AUTO:DIV:", StringComparison.Ordinal)))
            {
                continue; // zależne od transakcji/dywidendy — już policzone w ledgerze
            }

            decimal amount = movement.Amount;
            string type = movement.MovementType.Trim().ToUpperInvariant();

            // Deposits and withdrawals move both cash and capital. Every other type moves cash by
            // its signed amount and leaves capital unchanged, so it shows up in P/L.
            decimal cash = type switch
            {
                "DEPOSIT" => amount,
                "WITHDRAW" => -amount,
                _ => amount // pozostałe typy zmieniają tylko gotówkę
            };

            decimal capital = type switch
            {
                "DEPOSIT" => amount,
                "WITHDRAW" => -amount,
                _ => 0m
            };

            result.Add((movement.MovementDate, cash, capital));
        }

        return result;
    }

    /// <summary>
    /// Returns the amount of the last timeline item dated on or before asOfDate, or null when none
    /// is. It relies on the timeline being in ascending date order, since it stops at the first
    /// later item.
    /// </summary>
    private static decimal? LatestBondAccrued(
        IReadOnlyList<(DateOnly Date, decimal Amount)> timeline,
        DateOnly asOfDate)
    {
        decimal? result = null;
        foreach (var item in timeline)
        {
            if (item.Date > asOfDate)
            {
                break;
            }

            result = item.Amount;
        }

        return result;
    }

    /// <summary>
    /// Ostatni punkt serii przypadający na dzień <paramref name="asOf"/> lub wcześniej;
    /// null, gdy takiego punktu nie ma.
    /// </summary>
    public static InvestTimeseriesPoint? PointAsOf(
        IReadOnlyList<InvestTimeseriesPoint> points,
        DateOnly asOf)
    {
        if (points.Count == 0)
        {
            return null;
        }

        InvestTimeseriesPoint? result = null;
        // Assumes points are in ascending date order, as the series builders produce them, and
        // stops at the first point after asOf.
        foreach (var p in points)
        {
            if (p.Date > asOf)
            {
                break;
            }

            result = p;
        }

        return result;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
