/*
 * Builds retail treasury bond positions for a portfolio from realized bond events and turns them
 * into portfolio-level metrics. ListForPortfolioAsync nets bought and redeemed units per
 * instrument and finds a bond code for each. It values each open position from the newest interest
 * cache row for that code and the earliest purchase date, and estimates maturity from the code
 * prefix when the cache has none. UpsertBondMetricsAsync reuses those rows and adds interest, tax
 * and fee totals from SumAbsAmountAsync and the cash balance from CalcCashAsync. It then updates
 * or creates the portfolio's metrics row and saves it; portfolios that are not bond accounts are
 * left untouched.
 */
using System.Text.RegularExpressions;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Detaliczne obligacje skarbowe (COI/EDO/ROD/ROR/DOR/TOS/…, 1 szt. = 100 PLN nominału) —
/// wirtualna ewidencja jak lokata. Ilość walorów liczona ze zdarzeń obligacyjnych (BUY - redempcje),
/// wartość pozycji z bond_interest_cache. Wszystko mapuje się
/// na istniejące tabele (invest_instruments/bond_events/
/// portfolio_metrics_current/invest_cash_movements/bond_interest_cache).
/// </summary>
internal static class BondPositionEngine
{
    /// <summary>
    /// Every unit is counted at this nominal, so 7 units give 700 nominal; it is also the base
    /// price in the accrued valuation.
    /// </summary>
    public const decimal NominalPrice = 100m;

    /// <summary>
    /// Returns one row per instrument whose net unit count is nonzero.
    /// </summary>
    public static async Task<IReadOnlyList<BondPositionRow>> ListForPortfolioAsync(
        BranotoDbContext context,
        int portfolioId,
        CancellationToken cancellationToken)
    {
        var asOf = BondInterestDates.TodayPoland();
        // Only REALIZED events count; all of them are loaded and grouped in memory.
        var events = await context.BondEvents.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.Status == "REALIZED")
            .ToListAsync(cancellationToken);
        var instrumentIds = events.Select(e => e.InstrumentId).Distinct().ToList();
        var instruments = await context.InvestInstruments.AsNoTracking()
            .Where(x => instrumentIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        var items = new List<BondPositionRow>();
        foreach (var group in events.GroupBy(e => e.InstrumentId))
        {
            // Events whose instrument row is not found produce no position.
            if (!instruments.TryGetValue(group.Key, out var ins))
            {
                continue;
            }

            long qty = 0;
            // The earliest BUY_EXEC date is the cache lookup key and the maturity start, even when
            // units were bought on several dates.
            DateOnly? firstBuy = null;
            foreach (var e in group)
            {
                // A missing Qty counts as zero, and event types not listed here leave the unit
                // count unchanged.
                switch (e.NormalizedType)
                {
                    case "BUY_EXEC":
                    {
                        var q = e.Qty ?? 0;
                        qty += q;
                        if (firstBuy is null || e.EventDate < firstBuy)
                        {
                            firstBuy = e.EventDate;
                        }
                        break;
                    }
                    case "REDEEM_EARLY_QTY":
                    case "REDEEM_MATURITY_QTY":
                        qty -= e.Qty ?? 0;
                        break;
                }
            }

            // Only a net count of exactly zero is skipped, so a negative count still yields a row.
            if (qty == 0)
            {
                continue;
            }

            var bondCode = ResolveBondCode(ins);
            var nominal = qty * NominalPrice;
            decimal? currentValue = null;
            decimal? unrealized = null;
            decimal? rate = null;
            DateOnly? maturity = null;
            if (bondCode.Length > 0 && firstBuy is not null)
            {
                // One query per position picks the latest cache snapshot dated no later than today
                // in Poland.
                var cache = await context.BondInterestCaches.AsNoTracking()
                    .Where(x => x.PortfolioId == portfolioId
                        && x.BondCode == bondCode
                        && x.PurchaseDate == firstBuy
                        && x.AsOfDate <= asOf)
                    .OrderByDescending(x => x.AsOfDate)
                    .FirstOrDefaultAsync(cancellationToken);
                if (cache is not null)
                {
                    rate = cache.CurrentRate;
                    maturity = cache.MaturityDate;
                    if (cache.AccruedInterestPer1 is { } accruedPer1)
                    {
                        // Example: 10 units with accrued 2.35 per unit give 10 × 102.35 = 1023.50,
                        // so unrealized is 23.50.
                        currentValue = qty * (NominalPrice + accruedPer1);
                        unrealized = currentValue - nominal;
                    }
                }
            }

            // A maturity date from the cache takes precedence; otherwise it is estimated from the
            // code prefix.
            maturity ??= MaturityDate(firstBuy, bondCode);

            items.Add(new BondPositionRow(
                ins.Id,
                bondCode.Length > 0 ? bondCode : null,
                ins.BondSeries,
                ins.Symbol,
                ins.Name,
                qty,
                Math.Round(nominal, 2),
                currentValue is null ? null : Math.Round(currentValue.Value, 2),
                unrealized is null ? null : Math.Round(unrealized.Value, 2),
                rate,
                maturity,
                firstBuy));
        }

        // Rows without a bond code have a null BondCode and sort before coded rows under the
        // default string ordering.
        return items
            .OrderBy(x => x.BondCode)
            .ThenBy(x => x.BondSeries)
            .ToList();
    }

    public static async Task UpsertBondMetricsAsync(
        BranotoDbContext context,
        InvestPortfolio portfolio,
        DateTime now,
        CancellationToken cancellationToken)
    {
        if (!InvestAccountTypes.IsBondPortfolio(portfolio.AccountType))
        {
            return;
        }

        // This date is the upper bound for the interest, tax and fee sums.
        var asOf = BondInterestDates.TodayPoland();
        var positions = await ListForPortfolioAsync(context, portfolio.Id, cancellationToken);
        // Units times nominal equals the sum of the unrounded position nominals.
        var qtyTotal = positions.Sum(p => p.Qty);
        var positionsValueNominal = qtyTotal * NominalPrice;
        var accruedTotal = 0m;
        // Only positions with a cached value add accrued interest; the others count at nominal
        // only.
        foreach (var p in positions)
        {
            if (p.CurrentValue is { } cv)
            {
                accruedTotal += cv - p.NominalValue;
            }
        }
        accruedTotal = Math.Round(accruedTotal, 2);
        var positionsValue = positionsValueNominal + accruedTotal;

        var interestTotal = await SumAbsAmountAsync(context, portfolio.Id, "INTEREST", null, asOf, cancellationToken);
        var interest12m = await SumAbsAmountAsync(context, portfolio.Id, "INTEREST", "12m", asOf, cancellationToken);
        var interestYtd = await SumAbsAmountAsync(context, portfolio.Id, "INTEREST", "ytd", asOf, cancellationToken);
        var taxTotal = await SumAbsAmountAsync(context, portfolio.Id, "TAX_WITHHOLDING", null, asOf, cancellationToken);
        var feeTotal = await SumAbsAmountAsync(context, portfolio.Id, "FEE", null, asOf, cancellationToken);
        var cash = await CalcCashAsync(context, portfolio.Id, cancellationToken);
        // A missing initial value is treated as zero.
        var initial = portfolio.InitialValueAmount ?? 0m;
        // NAV adds the portfolio's initial value on top of positions and cash.
        var nav = positionsValue + cash + initial;
        // The sums are absolute values, so the sign of stored amounts does not matter; e.g.
        // interest 120 minus tax 22.80 minus fee 0 gives 97.20.
        var realizedPl = Math.Round(interestTotal - taxTotal - feeTotal, 2);
        var totalPl = Math.Round(accruedTotal + realizedPl, 2);

        var metrics = await context.PortfolioMetrics.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolio.Id, cancellationToken);
        if (metrics is null)
        {
            metrics = new PortfolioMetricsCurrent { PortfolioId = portfolio.Id };
            context.PortfolioMetrics.Add(metrics);
        }

        // Interest totals go into the dividend fields, and LastPriceDate is set to null.
        metrics.AccountType = "OBLIGACJE";
        metrics.PositionsValue = Math.Round(positionsValue, 2);
        metrics.PositionsCostBasis = Math.Round(positionsValueNominal, 2);
        metrics.UnrealizedPl = accruedTotal;
        metrics.RealizedPl = realizedPl;
        metrics.DividendsYtdNet = interestYtd;
        metrics.Dividends12mNet = interest12m;
        metrics.DividendsTotalNet = interestTotal;
        metrics.CashBalance = Math.Round(cash, 2);
        metrics.InitialValueAmount = Math.Round(initial, 2);
        metrics.NavValue = Math.Round(nav, 2);
        metrics.TotalPl = totalPl;
        metrics.LastPriceDate = null;
        metrics.ComputedAt = now;

        // Saves the metrics row together with anything else already pending on the context.
        await context.SaveChangesAsync(cancellationToken);
    }

    private static async Task<decimal> SumAbsAmountAsync(
        BranotoDbContext context,
        int portfolioId,
        string type,
        string? interval,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        var query = context.BondEvents.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId
                && x.Status == "REALIZED"
                && x.NormalizedType == type);
        // A null interval means all time with no date bound; 12m has only a lower bound, a year
        // before asOf, while ytd is bounded on both ends.
        if (interval == "12m")
        {
            var from = asOf.AddMonths(-12);
            query = query.Where(x => x.EventDate >= from);
        }
        else if (interval == "ytd")
        {
            var yearStart = new DateOnly(asOf.Year, 1, 1);
            query = query.Where(x => x.EventDate >= yearStart && x.EventDate <= asOf);
        }

        // Each amount is converted with its FxRate and made absolute before the in-memory sum,
        // which is rounded to 2 decimals.
        var list = await query.Select(x => Math.Abs(x.Amount * x.FxRate)).ToListAsync(cancellationToken);
        return Math.Round(list.Sum(), 2);
    }

    private static async Task<decimal> CalcCashAsync(
        BranotoDbContext context,
        int portfolioId,
        CancellationToken cancellationToken)
    {
        var movements = await context.InvestCashMovements.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .ToListAsync(cancellationToken);
        decimal cash = 0m;
        foreach (var m in movements)
        {
            // WITHDRAW, matched case-insensitively, subtracts; every other movement type adds its
            // FX-converted amount.
            cash += string.Equals(m.MovementType, "WITHDRAW", StringComparison.OrdinalIgnoreCase)
                ? -(m.Amount * m.FxRate)
                : (m.Amount * m.FxRate);
        }

        return cash;
    }

    private static string ResolveBondCode(InvestInstrument ins)
    {
        // An explicit bond code wins and is trimmed and uppercased.
        if (!string.IsNullOrWhiteSpace(ins.BondCode))
        {
            return ins.BondCode.Trim().ToUpperInvariant();
        }

        foreach (var candidate in new[] { ins.Symbol, ins.Name })
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            // Symbol is tried before Name; the first whole word made of three letters and four
            // digits is returned, e.g. "Obligacje edo1234" gives "EDO1234".
            var match = Regex.Match(candidate.ToUpperInvariant(), @"\b([A-Z]{3}\d{4})\b");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        // An empty code makes the caller skip the cache lookup, report a null BondCode and get no
        // estimated maturity.
        return string.Empty;
    }

    /// <summary>
    /// Termin wykupu z prefiksu kodu serii + daty zakupu.
    /// Brak prefiksu lub daty → null.
    /// </summary>
    private static DateOnly? MaturityDate(DateOnly? purchaseDate, string bondCode)
    {
        // Both a purchase date and a code of at least three characters are required.
        if (purchaseDate is not { } start || string.IsNullOrWhiteSpace(bondCode) || bondCode.Length < 3)
        {
            return null;
        }

        var prefix = bondCode[..3].ToUpperInvariant();
        try
        {
            // The term is chosen by the first three letters; e.g. an EDO code adds 10 years to the
            // purchase date, and an unknown prefix gives null.
            return prefix switch
            {
                "OTS" => start.AddMonths(3),
                "ROR" => start.AddYears(1),
                "DOS" or "DOR" => start.AddYears(2),
                "TOS" or "TOZ" => start.AddYears(3),
                "COI" => start.AddYears(4),
                "ROS" => start.AddYears(6),
                "EDO" => start.AddYears(10),
                "ROD" => start.AddYears(12),
                _ => null
            };
        }
        catch
        {
            // AddMonths and AddYears throw when the result falls outside the DateOnly range; that
            // case yields no date instead of an exception.
            return null;
        }
    }
}
