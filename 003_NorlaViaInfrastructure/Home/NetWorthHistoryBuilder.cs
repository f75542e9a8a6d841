/*
 * Builds a six-month net worth series and a per-component change breakdown for a dashboard.
 * BuildAsync picks one as-of date per month, loads investment NAV split into bond and non-bond
 * portfolios and asset values split into real estate and other, then adds a cash balance for each
 * month. It returns the series, the oldest month's component snapshot and the latest bond NAV.
 * ComposeBreakdown later compares that start snapshot with end values through AddRow.
 */
using NorlaVia.Application.Home;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Home;

internal static partial class NetWorthHistoryBuilder
{
    /// <summary>
    /// Number of months in the series, counting the current month.
    /// </summary>
    public const int MonthCount = 6;

    public static async Task<NetWorthHistoryResult> BuildAsync(
        BranotoDbContext context,
        DateOnly today,
        decimal currentNetWorth,
        bool includeInvest,
        bool includeAssets,
        CancellationToken cancellationToken)
    {
        var months = new List<(int Year, int Month, DateOnly AsOf)>(MonthCount);
        // Offsets run from 5 down to 0, so the list is oldest first; for example, today in March
        // yields October through March.
        for (var offset = MonthCount - 1; offset >= 0; offset--)
        {
            var d = today.AddMonths(-offset);
            // Past months resolve to their last day, and the current month resolves to today.
            months.Add((d.Year, d.Month, MonthAsOf(d.Year, d.Month, today)));
        }

        var asOfDates = months.Select(m => m.AsOf).ToList();
        var investByMonth = includeInvest
            ? await LoadInvestNavByMonthAsync(context, asOfDates, today, cancellationToken)
            : new InvestNavSplit(new decimal[MonthCount], new decimal[MonthCount]);
        var assetsByMonth = includeAssets
            ? await LoadAssetsNetByMonthAsync(context, asOfDates, cancellationToken)
            : new AssetNetSplit(new decimal[MonthCount], new decimal[MonthCount]);

        var labels = new List<string>(MonthCount);
        var values = new List<decimal>(MonthCount);
        var cashByMonth = new decimal[MonthCount];

        for (var i = 0; i < months.Count; i++)
        {
            var (year, month, asOf) = months[i];
            // The cash aggregate is given the day after the as-of date, with both optional
            // arguments left null.
            var cash = await AccountBalanceAggregate.AggregateAsync(
                context,
                asOf.AddDays(1),
                null,
                null,
                cancellationToken);

            cashByMonth[i] = Round2(cash);

            // Cash is added unrounded, while the investment and asset parts were already rounded
            // per month.
            var netWorth = cash + investByMonth.Other[i] + investByMonth.Bonds[i] + assetsByMonth.RealEstate[i] + assetsByMonth.Other[i];
            labels.Add($"{year:D4}-{month:D2}");
            values.Add(Round2(netWorth));
        }

        if (values.Count > 0)
        {
            // The computed value for the current month is replaced by the caller's current net
            // worth, so the chart ends on that figure.
            values[^1] = Round2(currentNetWorth);
        }

        // The start snapshot is taken from the oldest month (index 0), and an empty array
        // contributes zero.
        var startComponents = new NetWorthComponentSnapshot(
            cashByMonth.Length > 0 ? cashByMonth[0] : 0m,
            investByMonth.Other.Length > 0 ? investByMonth.Other[0] : 0m,
            investByMonth.Bonds.Length > 0 ? investByMonth.Bonds[0] : 0m,
            assetsByMonth.RealEstate.Length > 0 ? assetsByMonth.RealEstate[0] : 0m,
            assetsByMonth.Other.Length > 0 ? assetsByMonth.Other[0] : 0m);

        // The latest bond NAV is returned separately so ComposeBreakdown can split the end
        // investment NAV into bonds and the rest.
        var endBonds = investByMonth.Bonds.Length > 0 ? investByMonth.Bonds[^1] : 0m;
        return new NetWorthHistoryResult(new DashboardHistorySeries(labels, values), startComponents, endBonds);
    }

    public static IReadOnlyList<DashboardComponentChange> ComposeBreakdown(
        NetWorthComponentSnapshot start,
        decimal endCash,
        decimal endInvestNav,
        decimal endRealEstate,
        decimal endOther,
        decimal endBonds)
    {
        // endInvestNav includes bonds, so the non-bond part is the difference. For example, 100
        // total with 120 bonds gives -20, which is clamped below to 0, and bonds become 100.
        var bondsNav = Round2(endBonds);
        var investNonBonds = Round2(endInvestNav - bondsNav);
        if (investNonBonds < 0m)
        {
            bondsNav = Round2(endInvestNav);
            investNonBonds = 0m;
        }

        var rows = new List<DashboardComponentChange>(5);
        AddRow(rows, "cash", "Gotówka", start.Cash, Round2(endCash));
        AddRow(rows, "investments", "Inwestycje", start.Investments, investNonBonds);
        // The bonds row appears only when the start or the end is above 0.0001 in magnitude.
        if (Math.Abs(start.Bonds) > 0.0001m || Math.Abs(bondsNav) > 0.0001m)
        {
            AddRow(rows, "bonds", "Obligacje", start.Bonds, bondsNav);
        }

        AddRow(rows, "real_estate", "Nieruchomości", start.RealEstate, Round2(endRealEstate));
        AddRow(rows, "other", "Inne", start.Other, Round2(endOther));

        return rows;
    }

    internal static DateOnly MonthAsOf(int year, int month, DateOnly today)
    {
        if (year == today.Year && month == today.Month)
        {
            return today;
        }

        // Future months also resolve to today, so an as-of date never lies past today.
        if (year > today.Year || (year == today.Year && month > today.Month))
        {
            return today;
        }

        // A past month ends on its last calendar day, for example day 29 for February in a leap
        // year.
        return new DateOnly(year, month, DateTime.DaysInMonth(year, month));
    }

    private static void AddRow(List<DashboardComponentChange> rows, string key, string label, decimal start, decimal end)
    {
        // A component that is near zero at both ends produces no row.
        if (Math.Abs(start) <= 0.0001m && Math.Abs(end) <= 0.0001m)
        {
            return;
        }

        var changeAmount = Round2(end - start);
        decimal? pct = null;
        // The percentage is null when the start is near zero. Dividing by the absolute start keeps
        // the sign of the change: a start of -200 and an end of -100 give a change of +100, which
        // is +50%.
        if (Math.Abs(start) > 0.0001m)
        {
            pct = Math.Round(changeAmount / Math.Abs(start) * 100m, 2, MidpointRounding.AwayFromZero);
        }

        rows.Add(new DashboardComponentChange(key, label, start, end, changeAmount, pct));
    }

    private static async Task<InvestNavSplit> LoadInvestNavByMonthAsync(
        BranotoDbContext context,
        List<DateOnly> asOfDates,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        var other = new decimal[asOfDates.Count];
        var bonds = new decimal[asOfDates.Count];

        List<InvestPortfolio> portfolios;
        try
        {
            // If the portfolios fail to load, the method returns all-zero arrays instead of
            // failing the whole history.
            portfolios = await context.InvestPortfolios
                .AsNoTracking()
                .OrderBy(portfolio => portfolio.Id)
                .ToListAsync(cancellationToken);
        }
        catch
        {
            return new InvestNavSplit(other, bonds);
        }

        if (portfolios.Count == 0)
        {
            return new InvestNavSplit(other, bonds);
        }

        // The single timeseries per portfolio is built up to the latest as-of date, capped at
        // today.
        var seriesEnd = asOfDates.Max();
        if (seriesEnd > today)
        {
            seriesEnd = today;
        }

        foreach (var portfolio in portfolios)
        {
            var accountType = InvestAccountTypes.Canonical(portfolio.AccountType);
            // OFE portfolios are left out of the investment totals entirely.
            if (string.Equals(accountType, "OFE", StringComparison.Ordinal))
            {
                continue;
            }

            InvestTimeseriesResult series;
            try
            {
                // A portfolio whose timeseries throws is skipped, and the other portfolios still
                // contribute.
                series = await PortfolioTimeseriesEngine.ForPortfolioAsync(
                    context,
                    portfolio,
                    "all",
                    seriesEnd,
                    cancellationToken);
            }
            catch
            {
                continue;
            }

            var isBond = InvestAccountTypes.IsBondPortfolio(accountType);
            for (var i = 0; i < asOfDates.Count; i++)
            {
                var asOf = asOfDates[i] > seriesEnd ? seriesEnd : asOfDates[i];
                var navPoint = PortfolioTimeseriesEngine.PointAsOf(series.Points, asOf);
                // A month with no NAV point at or before its as-of date counts as zero.
                var nav = navPoint?.Nav ?? 0m;
                if (isBond)
                {
                    bonds[i] += nav;
                }
                else
                {
                    other[i] += nav;
                }
            }
        }

        // Rounding happens only after all portfolios are summed, so each portfolio's NAV is added
        // unrounded.
        for (var i = 0; i < other.Length; i++)
        {
            other[i] = Round2(other[i]);
            bonds[i] = Round2(bonds[i]);
        }

        return new InvestNavSplit(other, bonds);
    }

    private static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Both arrays are parallel to the month list, with index 0 as the oldest month.
    /// </summary>
    private sealed record InvestNavSplit(decimal[] Other, decimal[] Bonds);

    private sealed record AssetNetSplit(decimal[] RealEstate, decimal[] Other);

    private sealed record AssetMonthSnapshot(
        string AssetType,
        decimal EstimatedValue,
        DateOnly? PurchaseDate,
        long? LoanId);
}
