/*
 * Projects a month-by-month account balance from a salary and percentage inputs, returning
 * per-month rows, summed totals and a chart series. Simulate clamps its numeric inputs into fixed
 * ranges and works out fixed monthly amounts. It then loops month by month: it credits
 * contributions and any state bonus, grows the three value pools by one shared monthly rate, and
 * records a chart point. Every refundEvery months it pays out and zeroes all pools. MonthlyRate,
 * Clamp and Round2 are pure helpers, and DownsampleChart thins the chart series once the loop
 * ends.
 */
using System.Globalization;
using NorlaVia.Application.Invest;

namespace NorlaVia.Infrastructure.Invest;

public static class PpkSimulatorService
{
    public static PpkSimulationResult Simulate(PpkSimulationInput input)
    {
        // Numeric inputs are clamped into fixed ranges before any arithmetic; Months becomes 1 to
        // 600, so the loop always runs at least once.
        var salary = Math.Max(0, input.Salary);
        var empPct = Clamp(input.EmpPct, 0m, 10m);
        var emprPct = Clamp(input.EmprPct, 0m, 10m);
        var pitPct = Clamp(input.PitPct, 0m, 99m);
        var belkaPct = Clamp(input.BelkaPct, 0m, 99m);
        var returnPct = Clamp(input.ReturnPct, -99m, 99m);
        var feePct = Clamp(input.FeePct, 0m, 99m);
        var months = (int)Clamp(input.Months, 1m, 600m);
        var refundEvery = (int)Clamp(input.RefundEvery, 1m, 120m);
        var includeWelcome = input.IncludeWelcome;
        var includeAnnual = input.IncludeAnnual;
        var welcomeMonth = (int)Clamp(input.WelcomeMonth, 1m, 120m);
        var annualDelay = (int)Clamp(input.AnnualDelay, 0m, 12m);
        var minWage = Math.Max(0, input.MinWage);

        // A missing Reduced value counts as auto; in auto mode reduced holds only for an employee
        // rate strictly between 0 and 2, so 1.5 gives true while 0 or 2 give false.
        var reducedMode = (input.Reduced ?? "auto").Trim().ToLowerInvariant();
        var reduced = reducedMode switch
        {
            "yes" => true,
            "no" => false,
            _ => empPct > 0 && empPct < 2
        };

        var employeeContribution = salary * (empPct / 100m);
        var employerContribution = salary * (emprPct / 100m);
        var pitOnEmployer = employerContribution * (pitPct / 100m);
        // monthlyDueFixed is the monthly cost used for the final gain: the employee contribution
        // plus pit on the employer part.
        var monthlyDueFixed = employeeContribution + pitOnEmployer;

        // Fee is subtracted from return before conversion, so return 6 with fee 1 compounds at the
        // monthly equivalent of 5 percent.
        var monthlyRate = MonthlyRate(returnPct - feePct);

        // With minWage 4000 the threshold is 840, or 210 in reduced mode; annual bonuses compare a
        // period's contribution sum against the second value.
        var minWageThreshold = 0.21m * minWage;
        var minWageThresholdForWelcome = reduced ? 0.25m * minWageThreshold : minWageThreshold;

        var employeeValue = 0m;
        var employeePrincipal = 0m;
        var employerPrincipal = 0m;
        var employerValue = 0m;
        var stateBonusValue = 0m;
        var stateBonusPrincipal = 0m;
        var totalPaidIn = 0m;
        var totalEmployeeSum = 0m;
        var totalEmployerSum = 0m;
        var totalPitSum = 0m;
        var totalPayout = 0m;
        var totalToZus = 0m;
        var totalStateLost = 0m;
        var totalBelkaPaid = 0m;

        var periodSums = new Dictionary<int, decimal>();
        var annualBonusMonths = new HashSet<int>();
        // One bonus month per started 12-month period, shifted by annualDelay; for 30 months and
        // delay 3 this gives 15, 27 and 39, and 39 lies past the loop.
        for (var periodNo = 1; periodNo <= (int)Math.Ceiling(months / 12m); periodNo++)
        {
            annualBonusMonths.Add(periodNo * 12 + annualDelay);
        }

        var welcomeBonusPaid = false;
        var rows = new List<PpkSimulationMonthRow>(months);
        var chartRaw = new List<CalculatorChartPoint>(months);
        for (var i = 1; i <= months; i++)
        {
            // Contributions are credited before growth, so each month's money earns that month's
            // return.
            employeeValue += employeeContribution; employeePrincipal += employeeContribution;
            employerPrincipal += employerContribution; employerValue += employerContribution;
            totalEmployeeSum += employeeContribution; totalEmployerSum += employerContribution; totalPitSum += pitOnEmployer;
            totalPaidIn += employeeContribution + employerContribution;

            var periodNo = (int)Math.Ceiling(i / 12m);
            // periodSums accumulate per 12-month block: months 1 to 12 go to period 1, months 13
            // to 24 to period 2.
            periodSums[periodNo] = periodSums.GetValueOrDefault(periodNo) + employeeContribution + employerContribution;

            var stateBonus = 0m;
            if (includeWelcome && !welcomeBonusPaid && i == welcomeMonth)
            {
                stateBonus += 250m;
                welcomeBonusPaid = true;
            }

            if (includeAnnual && annualBonusMonths.Contains(i))
            {
                // Maps the bonus month back to the period it rewards: i 15 with delay 3 gives
                // floor(12/12) = 1, and Max keeps the result at least 1.
                var periodForI = Math.Max(1, (int)Math.Floor((i - annualDelay) / 12m));
                if (periodSums.GetValueOrDefault(periodForI) >= minWageThresholdForWelcome)
                {
                    stateBonus += 240m;
                }
            }

            var hasRefund = stateBonus > 0;
            if (hasRefund)
            {
                stateBonusValue += stateBonus;
                stateBonusPrincipal += stateBonus;
                totalPaidIn += stateBonus;
            }

            // Bonus credited this month grows this month as well, since all three pools share one
            // rate.
            if (monthlyRate != 0)
            {
                employeeValue *= 1 + monthlyRate;
                employerValue *= 1 + monthlyRate;
                stateBonusValue *= 1 + monthlyRate;
            }

            var accountValue = employeeValue + employerValue + stateBonusValue;
            // The chart point is taken before the refund below, so it shows the balance just
            // before a payout zeroes it.
            chartRaw.Add(new CalculatorChartPoint(
                i.ToString(CultureInfo.InvariantCulture),
                Round2(totalPaidIn),
                Round2(accountValue)));

            decimal payout = 0m, toZus = 0m, stateLost = 0m, belka = 0m;
            if (i % refundEvery == 0)
            {
                // Only 70 percent of the employer pool is paid out; 30 percent goes to toZus and
                // the whole state pool is lost. With employee value 1000 on principal 900,
                // employer value 500 on principal 450 and belka 19: gain is 1350 - 1215 = 135,
                // belka 25.65, payout 1324.35, toZus 150.
                toZus = 0.3m * employerValue;
                stateLost = stateBonusValue;

                var taxableGain = (employeeValue + 0.7m * employerValue) - (employeePrincipal + 0.7m * employerPrincipal);
                belka = Math.Max(0m, taxableGain) * (belkaPct / 100m);
                payout = (employeeValue + 0.7m * employerValue) - belka;

                totalPayout += payout;
                totalToZus += toZus;
                totalStateLost += stateLost;
                totalBelkaPaid += belka;

                // Zeroing every pool and principal starts the next refund cycle from nothing.
                stateBonusValue = 0m;
                stateBonusPrincipal = 0m;
                employerPrincipal = 0m;
                employerValue = 0m;
                employeePrincipal = 0m;
                employeeValue = 0m;
            }

            rows.Add(new PpkSimulationMonthRow(
                i,
                Round2(employeeContribution),
                Round2(employerContribution),
                Round2(pitOnEmployer),
                Round2(payout),
                Round2(toZus),
                Round2(stateLost),
                Round2(belka)));
        }

        // Compares total payouts with the fixed monthly cost over all months; state bonuses are
        // not counted as cost.
        var gain = totalPayout - (monthlyDueFixed * months);

        var chart = DownsampleChart(chartRaw, maxPoints: 60);

        return new PpkSimulationResult(
            rows,
            Round2(totalEmployeeSum),
            Round2(totalEmployerSum),
            Round2(totalPitSum),
            Round2(totalPayout),
            Round2(totalToZus),
            Round2(totalStateLost),
            Round2(totalBelkaPaid),
            Round2(gain),
            refundEvery,
            gain >= 0,
            chart);
    }

    private static List<CalculatorChartPoint> DownsampleChart(List<CalculatorChartPoint> points, int maxPoints)
    {
        // Short series come back as the same list instance, not a copy.
        if (points.Count <= maxPoints)
        {
            return points;
        }

        // Picks evenly spaced indices: for 120 points and 60 slots the step is 119/59 ≈ 2.017,
        // slot 1 maps to index 2, and the last slot is pinned to the final point so the series
        // ends on the last month.
        var step = (double)(points.Count - 1) / (maxPoints - 1);
        var result = new List<CalculatorChartPoint>(maxPoints);
        for (var i = 0; i < maxPoints; i++)
        {
            var idx = i == maxPoints - 1 ? points.Count - 1 : (int)Math.Round(i * step);
            result.Add(points[idx]);
        }

        return result;
    }

    // miesięczna stopa: ((1+r)^(1/12)) - 1, r = rocznySzacunek / 100
    // ((1+r)^(1/12)) — zawsze double (Math.Pow ma przeciążenie tylko dla double).
    private static decimal MonthlyRate(decimal annualPct)
    {
        // Goes through double for Math.Pow; annual 5 gives 1.05^(1/12) - 1 ≈ 0.004074.
        var rAnnual = (double)(annualPct / 100m);
        return (decimal)(Math.Pow(1d + rAnnual, 1d / 12d) - 1d);
    }

    private static decimal Clamp(decimal n, decimal min, decimal max)
    {
        return Math.Min(max, Math.Max(min, n));
    }

    private static decimal Round2(decimal value)
    {
        // Rounds half away from zero, so 2.345 becomes 2.35 rather than the banker's 2.34.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
