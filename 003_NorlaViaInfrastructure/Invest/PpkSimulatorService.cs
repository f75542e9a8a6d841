using System.Globalization;
using NorlaVia.Application.Invest;

namespace NorlaVia.Infrastructure.Invest;

public static class PpkSimulatorService
{
    public static PpkSimulationResult Simulate(PpkSimulationInput input)
    {
        var salary = Math.Max(0, input.Salary);
        var empPct = Clamp(input.EmpPct, 0m, 10m);
        var emprPct = Clamp(input.EmprPct, 0m, 10m);
        var pitPct = Clamp(input.PitPct, 0m, 99m);
        var belkaPct = Clamp(input.BelkaPct, 0m, 99m);
        var gpw = Clamp(input.ReturnPct, -99m, 99m);
        var feePct = Clamp(input.FeePct, 0m, 99m);
        var months = (int)Clamp(input.Months, 1m, 600m);
        var refundEvery = (int)Clamp(input.RefundEvery, 1m, 120m);
        var includeWelcome = input.IncludeWelcome;
        var includeAnnual = input.IncludeAnnual;
        var welcomeMonth = (int)Clamp(input.WelcomeMonth, 1m, 120m);
        var annualDelay = (int)Clamp(input.AnnualDelay, 0m, 12m);
        var minWage = Math.Max(0, input.MinWage);

        var reducedMode = (input.Reduced ?? "auto").Trim().ToLowerInvariant();
        var reduced = reducedMode switch
        {
            "yes" => true,
            "no" => false,
            _ => empPct > 0 && empPct < 2
        };

        var gid = salary;
        var er = gid * (empPct / 100m);
        var prBase = gid * (emprPct / 100m);
        var pitOnEmpr = prBase * (pitPct / 100m);
        var monthlyDueFixed = er + pitOnEmpr;

        var monthlyRate = MonthlyRate(gpw - feePct);

        var minWageThreshold = 0.21m * minWage;
        var minWageThresholdForWelcome = reduced ? 0.25m * minWageThreshold : minWageThreshold;

        var daccumA = 0m;
        var daccumBase = 0m;
        var daccumBelkaBase = 0m;
        var daccumBelka = 0m;
        var refundPickedDue = 0m;
        var refundPickedTax = 0m;
        var refundBaseTotal = 0m;
        var totalEmployeeSum = 0m;
        var totalEmployerSum = 0m;
        var totalPitSum = 0m;
        var totalPaySum = 0m;
        var totalTaxSum = 0m;
        var totalGrossSum = 0m;
        var totalBelkaPaid = 0m;

        var periodSums = new Dictionary<int, decimal>();
        var annualBonusMonths = new HashSet<int>();
        for (var periodNo = 1; periodNo <= (int)Math.Ceiling(months / 12m); periodNo++)
        {
            annualBonusMonths.Add(periodNo * 12 + annualDelay);
        }

        var stopInFifty = false;
        var rows = new List<PpkSimulationMonthRow>(months);
        var chartRaw = new List<CalculatorChartPoint>(months);
        for (var i = 1; i <= months; i++)
        {
            daccumA += er; daccumBase += er;
            daccumBelkaBase += prBase; daccumBelka += prBase;
            totalEmployeeSum += er; totalEmployerSum += prBase; totalPitSum += pitOnEmpr;
            refundBaseTotal += er + prBase;

            var periodNo = (int)Math.Ceiling(i / 12m);
            periodSums[periodNo] = periodSums.GetValueOrDefault(periodNo) + er + prBase;

            var bonus0 = 0m;
            if (includeWelcome && !stopInFifty && i == welcomeMonth)
            {
                bonus0 += 250m;
                stopInFifty = true;
            }

            if (includeAnnual && annualBonusMonths.Contains(i))
            {
                var periodForI = Math.Max(1, (int)Math.Floor((i - annualDelay) / 12m));
                if (periodSums.GetValueOrDefault(periodForI) >= minWageThresholdForWelcome)
                {
                    bonus0 += 240m;
                }
            }

            var hasRefund = bonus0 > 0;
            if (hasRefund)
            {
                refundPickedDue += bonus0;
                refundPickedTax += bonus0;
                refundBaseTotal += bonus0;
            }

            if (monthlyRate != 0)
            {
                daccumA *= 1 + monthlyRate;
                daccumBelka *= 1 + monthlyRate;
                refundPickedDue *= 1 + monthlyRate;
            }

            var dayNet = daccumA + daccumBelka + refundPickedDue;
            chartRaw.Add(new CalculatorChartPoint(
                i.ToString(CultureInfo.InvariantCulture),
                Round2(refundBaseTotal),
                Round2(dayNet)));

            decimal due = 0m, grossPay = 0m, grossPayTax = 0m, feeCalc = 0m;
            if (i % refundEvery == 0)
            {
                grossPay = 0.3m * daccumBelka;
                grossPayTax = refundPickedDue;

                var feeCalcGross = (daccumA + 0.7m * daccumBelka) - (daccumBase + 0.7m * daccumBelkaBase);
                feeCalc = Math.Max(0m, feeCalcGross) * (belkaPct / 100m);
                due = (daccumA + 0.7m * daccumBelka) - feeCalc;

                totalPaySum += due;
                totalTaxSum += grossPay;
                totalGrossSum += grossPayTax;
                totalBelkaPaid += feeCalc;

                refundPickedDue = 0m;
                refundPickedTax = 0m;
                daccumBelkaBase = 0m;
                daccumBelka = 0m;
                daccumBase = 0m;
                daccumA = 0m;
            }

            rows.Add(new PpkSimulationMonthRow(
                i,
                Round2(er),
                Round2(prBase),
                Round2(pitOnEmpr),
                Round2(due),
                Round2(grossPay),
                Round2(grossPayTax),
                Round2(feeCalc)));
        }

        var gain = totalPaySum - (monthlyDueFixed * months);

        var chart = DownsampleChart(chartRaw, maxPoints: 60);

        return new PpkSimulationResult(
            rows,
            Round2(totalEmployeeSum),
            Round2(totalEmployerSum),
            Round2(totalPitSum),
            Round2(totalPaySum),
            Round2(totalTaxSum),
            Round2(totalGrossSum),
            Round2(totalBelkaPaid),
            Round2(gain),
            refundEvery,
            gain >= 0,
            chart);
    }

    private static List<CalculatorChartPoint> DownsampleChart(List<CalculatorChartPoint> points, int maxPoints)
    {
        if (points.Count <= maxPoints)
        {
            return points;
        }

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
        var rAnnual = (double)(annualPct / 100m);
        return (decimal)(Math.Pow(1d + rAnnual, 1d / 12d) - 1d);
    }

    private static decimal Clamp(decimal n, decimal min, decimal max)
    {
        return Math.Min(max, Math.Max(min, n));
    }

    private static decimal Round2(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
