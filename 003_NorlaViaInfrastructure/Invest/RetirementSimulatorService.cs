using NorlaVia.Application.Invest;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Kalkulator emerytalny: potrzebny kapitał na wypłaty miesięczne i prognoza sald IKE/IKZE/PPK/obligacji.
/// <list type="bullet">
/// <item>Cel miesięczny (w dzisiejszych złotych) rośnie o inflację do roku emerytury.</item>
/// <item>Potrzebny kapitał = wartość bieżąca <see cref="RetirementSimulationInput.MonthsLife"/> wypłat
/// przy tej samej stopie zwrotu (miesięcznie kapitalizowanej) w okresie wypłat.</item>
/// <item>Salda rosną o stopę zwrotu; obligacje po podatku Belki od rocznego zysku; przy wypłacie IKZE
/// płaci 10% ryczałtu, IKE i PPK (po 60. roku życia) są bez podatku.</item>
/// <item>Brakującą kwotę pokrywa stała wpłata miesięczna do roku emerytury (wartość przyszła renty).</item>
/// </list>
/// </summary>
public static class RetirementSimulatorService
{
    private const decimal IkzeExitTaxPct = 10m;
    private const decimal BelkaPct = 19m;

    public static RetirementSimulationResult Simulate(RetirementSimulationInput input, int? currentYear = null)
    {
        // With no year given, the local system date decides the start year.
        var startYear = currentYear ?? DateTime.Today.Year;
        var years = input.RetirementYear - startYear;
        var monthsLife = Math.Max(0, input.MonthsLife);
        // A retirement year not after the start year yields an unavailable result with zero
        // amounts.
        if (years <= 0)
        {
            return new RetirementSimulationResult(false, 0, monthsLife, 0m, 0m, 0m, 0m, false, [], 0m, 0m, 0m, null, []);
        }

        // The clamps keep 1 + ret at least 0.5, so Math.Pow always gets a positive base.
        var ret = Math.Clamp(input.ReturnPct, -50m, 50m) / 100m;
        var inflation = Math.Clamp(input.InflationPct, -50m, 50m) / 100m;
        // Example: 6% a year gives about 0.4868% a month.
        var monthlyRate = (decimal)Math.Pow((double)(1m + ret), 1.0 / 12.0) - 1m;
        // Example: 5000 today at 3% for 10 years becomes about 6719.58.
        var futureMonthly = Math.Max(0m, input.MonthlyTarget) * Pow(1m + inflation, years);
        var totalNeed = AnnuityPresentValue(futureMonthly, monthlyRate, monthsLife);

        // Bonds grow at the rate after capital gains tax, e.g. 6% becomes 4.86%.
        var sources = new (string Source, decimal Balance, decimal Growth, decimal ExitTaxPct)[]
        {
            ("IKE", input.BalanceIke, ret, 0m),
            ("IKZE", input.BalanceIkze, ret, IkzeExitTaxPct),
            ("PPK", input.BalancePpk, ret, 0m),
            ("Obligacje", input.BalanceBonds, ret * (1m - BelkaPct / 100m), 0m),
        };
        var breakdown = sources
            .Select(s =>
            {
                var current = Math.Max(0m, s.Balance);
                var value = current * Pow(1m + s.Growth, years);
                return new RetirementBreakdownRow(s.Source, Round2(current), Round2(value * (1m - s.ExitTaxPct / 100m)), Round2(value));
            })
            .ToList();
        // Sums the rounded after-tax values.
        var fromPortfolios = breakdown.Sum(row => row.AfterTaxAtRetirement);

        var shortfall = Math.Max(0m, totalNeed - fromPortfolios);
        var surplus = shortfall == 0m;
        var months = years * 12;
        // This is the payment whose future value after months equals the shortfall. At zero
        // return, 120000 over 10 years is 1000 a month.
        var monthlySave = surplus
            ? 0m
            : monthlyRate == 0m ? shortfall / months : shortfall * monthlyRate / (Pow(1m + monthlyRate, months) - 1m);

        var chart = new List<CalculatorChartPoint>(years + 1);
        for (var year = 0; year <= years; year++)
        {
            // Year 0 shows today's balances after exit tax. The need line stays flat at totalNeed.
            var projected = sources.Sum(s => Math.Max(0m, s.Balance) * Pow(1m + s.Growth, year) * (1m - s.ExitTaxPct / 100m));
            chart.Add(new CalculatorChartPoint(
                (startYear + year).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Round2(totalNeed),
                Round2(projected)));
        }

        return new RetirementSimulationResult(
            true,
            years,
            monthsLife,
            Round2(totalNeed),
            Round2(fromPortfolios),
            Round2(shortfall),
            Round2(monthlySave),
            surplus,
            breakdown,
            breakdown.Sum(row => row.Current),
            fromPortfolios,
            breakdown.Sum(row => row.ValueAtRetirement),
            Withdrawal(fromPortfolios, futureMonthly, input.ReturnPct, monthlyRate, monthsLife),
            chart);
    }

    /// <summary>
    /// Wypłaty z kapitału zgromadzonego z portfeli: co miesiąc dopisany zwrot i wypłata celu, najwyżej
    /// <paramref name="monthsLife"/> miesięcy. Reszta po ostatniej wypłacie albo <c>null</c>, gdy kapitał się skończył.
    /// </summary>
    private static RetirementWithdrawalSummary? Withdrawal(
        decimal accumulated, decimal monthlyTarget, decimal returnPct, decimal monthlyRate, int monthsLife)
    {
        if (accumulated <= 0m || monthlyTarget <= 0m || monthsLife <= 0)
        {
            return null;
        }

        var balance = accumulated;
        var paid = 0;
        var withdrawn = 0m;
        while (paid < monthsLife && balance > 0m)
        {
            // Each month's return is credited before that month's payment.
            balance *= 1m + monthlyRate;
            var payment = Math.Min(balance, monthlyTarget);
            balance -= payment;
            withdrawn += payment;
            paid++;
        }

        // The 0.005 tolerance absorbs rounding, so a balance that reaches exactly zero after full
        // payments is not treated as exhausted.
        var exhausted = balance <= 0m && (paid < monthsLife || withdrawn < monthlyTarget * monthsLife - 0.005m);
        return new RetirementWithdrawalSummary(
            Round2(accumulated),
            Round2(monthlyTarget),
            returnPct,
            paid,
            Math.Round(paid / 12m, 1, MidpointRounding.AwayFromZero),
            Round2(withdrawn),
            exhausted ? null : Round2(balance));
    }

    private static decimal AnnuityPresentValue(decimal payment, decimal monthlyRate, int months) =>
        monthlyRate == 0m ? payment * months : payment * (1m - 1m / Pow(1m + monthlyRate, months)) / monthlyRate;

    /// <summary>
    /// Handles integer exponents only. A zero or negative exponent returns 1.
    /// </summary>
    private static decimal Pow(decimal value, int exponent)
    {
        var result = 1m;
        for (var i = 0; i < exponent; i++)
        {
            result *= value;
        }

        return result;
    }

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
