/*
 * Models a tax scheme in which asset tax falls on balances above allowances. Simulate projects a
 * balance year by year and calls ComputeAssetTax on each year's average holdings, with limits from
 * LimitsForYear. It then compares the result against a variant charged only a percentage tax on
 * gains. ComputeOkiRate is independent of the other methods. Every money figure returned is
 * rounded to two decimals half away from zero.
 */
using System.Globalization;
using NorlaVia.Application.Invest;

namespace NorlaVia.Infrastructure.Invest;

public static class OkiSimulatorService
{
    /// <summary>
    /// Takes 19% of the reference and truncates it downward to two decimals, never going below
    /// OkiDefaults.MinRatePct. Example: 5.75 gives 1.0925, which truncates to 1.09. A negative
    /// reference counts as zero.
    /// </summary>
    public static decimal ComputeOkiRate (decimal nbpReferencePct)
    {
        var adjustedNbp = Math.Max (0, nbpReferencePct);
        var okiPct = Math.Floor (0.19m * adjustedNbp * 100) / 100;
        return Math.Max (OkiDefaults.MinRatePct, okiPct);
    }

    /// <summary>
    /// The savings allowance, capped at the investment allowance, is used first. Only what savings
    /// leave of the investment allowance shelters qualifying investments, and non-qualifying assets
    /// are always taxed. Example: inv 100000, sav 50000, non 10000, limits 120000/30000 give
    /// savings free 30000, investment room 90000, taxable 20000+10000+10000=40000, and 1% tax is
    /// 400.
    /// </summary>
    public static OkiAssetTaxResult ComputeAssetTax (OkiAssetTaxInput input)
    {
        var avgInv = Math.Max (0, input.AvgInvestQualifying);
        var avgSav = Math.Max (0, input.AvgSavings);
        var avgNon = Math.Max (0, input.AvgNonQualifying);
        var ratePct = Math.Clamp (input.AssetTaxRatePct, 0m, 99m);
        var investFree = Math.Max (0, input.InvestmentLimit);
        var savingsFree = Math.Max (0, Math.Min (input.SavingsLimit, investFree));

        var sav = Math.Min (avgSav, savingsFree);
        var taxFreeSavings = Round2 (sav);
        var investRoom = Math.Max (0, investFree - sav);
        var taxFreeInvest = Round2 (Math.Min (avgInv, investRoom));
        // Computed from unrounded inputs, so the tax is not built on the rounded figures in the
        // result.
        var taxable = Math.Max (0, avgSav - sav)
                      + Math.Max (0, avgInv - Math.Min (avgInv, investRoom))
                      + avgNon;
        var tax = Round2 (taxable * ratePct / 100m);

        return new OkiAssetTaxResult (
            taxFreeSavings,
            taxFreeInvest,
            Round2 (taxable),
            tax,
            Round2 (ratePct));
    }

    /// <summary>
    /// Negative inputs become zero and percentages are clamped. Years run from 1 to 60 and the
    /// return runs from −50% to 50%.
    /// </summary>
    public static OkiSimulationResult Simulate (OkiSimulationInput input)
    {
        var years = Math.Clamp (input.Years, 1, 60);
        var initial = Math.Max (0, input.InitialCapital);
        // Despite the variable name, this amount is added once per simulated year.
        var monthly = Math.Max (0, input.AnnualContribution);
        var investPct = Math.Clamp (input.InvestAllocPct, 0, 100);
        // Savings are capped at what investments leave of 100%, and the remainder becomes the
        // non-qualifying share.
        var savingsPct = Math.Clamp (input.SavingsAllocPct, 0, 100 - investPct);
        var investShare = investPct / 100m;
        var savingsShare = savingsPct / 100m;
        var nonQualifyingRate = Math.Max (0, 1m - investShare - savingsShare);
        var ret = Math.Clamp (input.ReturnPct, -50, 50) / 100m;
        var assetTaxRate = Math.Clamp (input.AssetTaxRatePct, 0, 99);
        var belkaRate = Math.Clamp (input.BelkaPct, 0, 99) / 100m;
        var baseInvestLimit = Math.Max (0, input.InvestmentLimit);
        var baseSavingsLimit = Math.Max (0, input.SavingsLimit);
        var limitIndex = Math.Clamp (input.LimitIndexPct, -50, 50) / 100m;
        // Zero or negative start years fall back to 2027.
        var startCalendarYear = input.StartCalendarYear <= 0 ? 2027 : input.StartCalendarYear;

        // Yearly asset tax is not deducted from either balance. It accumulates in totalTax and is
        // subtracted only at the end.
        var carryingAmount = initial;
        var grossBalance = initial;
        var totalContributions = initial;
        decimal totalTax = 0;
        var yearRows = new List<OkiSimulationYearRow> (years);
        var chartPoints = new List<CalculatorChartPoint> (years);

        for (var year = 1; year <= years; year++)
        {
            var calendarYear = startCalendarYear + year - 1;
            var (yearInvestLimit, yearSavingsLimit) = LimitsForYear (
                calendarYear, baseInvestLimit, baseSavingsLimit, limitIndex);

            var openingCarrying = carryingAmount;

            // The contribution is added at the start of the year and earns the full year's return.
            carryingAmount = (carryingAmount + monthly) * (1 + ret);
            grossBalance = (grossBalance + monthly) * (1 + ret);
            totalContributions += monthly;

            // This midpoint is the tax base. Example: opening 10000, contribution 1000 and 5%
            // return close at 11550, giving an average of 10775.
            var averageBalanceForYear = (openingCarrying + carryingAmount) / 2m;
            var averageInvest = averageBalanceForYear * investShare;
            var averageSavings = averageBalanceForYear * savingsShare;
            var averageNon = averageBalanceForYear * nonQualifyingRate;
            var taxResult = ComputeAssetTax (new OkiAssetTaxInput (
                averageInvest, averageSavings, averageNon,
                assetTaxRate, yearInvestLimit, yearSavingsLimit));
            var yearlyTax = taxResult.Tax;
            totalTax += yearlyTax;

            yearRows.Add (new OkiSimulationYearRow (
                year,
                calendarYear,
                Round2 (monthly),
                Round2 (carryingAmount),
                Round2 (averageBalanceForYear),
                taxResult.TaxableBase,
                yearlyTax,
                Round2 (grossBalance),
                Round2 (yearInvestLimit),
                Round2 (yearSavingsLimit)));

            chartPoints.Add (new CalculatorChartPoint (
                "R" + year.ToString (CultureInfo.InvariantCulture),
                Round2 (totalContributions),
                Round2 (carryingAmount)));
        }

        // Only positive growth over contributions is taxed. A loss yields zero.
        var yieldOnly = Math.Max (0, grossBalance - totalContributions) * belkaRate;
        var netOkiNoTax = grossBalance - yieldOnly;
        var netAfterAll = carryingAmount - totalTax;
        var gapVsOki = netAfterAll - netOkiNoTax;

        // The boolean is true when the asset-tax path ends at least level with the gains-tax path.
        return new OkiSimulationResult (
            yearRows,
            Round2 (totalContributions),
            Round2 (carryingAmount),
            Round2 (totalTax),
            Round2 (netAfterAll),
            Round2 (grossBalance),
            Round2 (yieldOnly),
            Round2 (netOkiNoTax),
            Round2 (gapVsOki),
            netAfterAll >= netOkiNoTax,
            chartPoints);
    }

    /// <summary>
    /// Through 2029 the base limits apply unchanged. After that they compound by limitIndex per
    /// year, so 2031 at 3% scales by 1.03² = 1.0609. The savings limit never exceeds the investment
    /// limit.
    /// </summary>
    private static (decimal investLimit, decimal savingsLimit) LimitsForYear (
        int calendarYear, decimal baseInvest, decimal baseSavings, decimal limitIndex)
    {
        var yearsFromIndexBase = Math.Max (0, calendarYear - 2029);
        if (yearsFromIndexBase <= 0 || limitIndex == 0)
            return (baseInvest, Math.Min (baseSavings, baseInvest));

        var factor = Pow (1m + limitIndex, yearsFromIndexBase);
        var investLimit = baseInvest * factor;
        var savingsLimit = Math.Min (baseSavings * factor, investLimit);
        return (investLimit, savingsLimit);
    }

    /// <summary>
    /// Computed in double, so the factor carries double precision, not decimal precision.
    /// </summary>
    private static decimal Pow (decimal value, decimal exp) =>
        (decimal)Math.Pow ((double)value, (double)exp);

    /// <summary>
    /// Midpoints round up in magnitude: 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal Round2 (decimal value) =>
        Math.Round (value, 2, MidpointRounding.AwayFromZero);
}
