/*
 * Tests the investment calculators: the defaults and balances they read from configured limits and
 * saved portfolios, and the retirement, OKI, PPK, IKE and IKZE formulas. The first test goes
 * through the app's services. The others call the static simulators directly with a fixed current
 * year, so each expected figure can be traced by hand.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Invest;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Kalkulatory (CalculatorsViewModel): limity i salda z rejestru oraz wzory PPK, IKE/IKZE, OKI i emerytury.</summary>
public sealed class CalculatorTests
{
    [Fact]
    public async Task Calculators_start_from_the_configured_limits_and_the_registered_retirement_balances()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var year = DateTime.UtcNow.Year;
        // The limit row carries three amounts, but the defaults asserted below keep only the year
        // and the first two, 28,260 and 11,304.
        await app.Get<IGlobalConfigService>().UpsertContributionLimitAsync(new ContributionLimitDto(year, 28_260m, 11_304m, 16_956m, null));
        var invest = app.Get<IInvestService>();
        await invest.PortfolioAsync("IKE", "IKE", 12_000m);
        await invest.PortfolioAsync("IKZE", "IKZE", 8_000m);
        var ppk = await invest.PortfolioAsync("PPK", "PPK", 3_000m);
        // The PPK portfolio opened at 3,000, yet the registered balance is 3,600, so a saved
        // valuation takes precedence over the initial amount.
        await invest.SaveValuationAsync(new InvestValuationDraft(null, ppk.Id, "2026-06", 3_600m, null));
        await invest.PortfolioAsync("Obligacje", "OBLIGACJE", 5_000m);
        var calculators = app.Get<IInvestCalculatorService>();

        var defaults = await calculators.GetDefaultsAsync();
        var balances = await calculators.GetRetirementBalancesAsync();
        // Retiring 20 years from now with 240 monthly withdrawals of 3,000 at 3.5% and 5% rates,
        // seeded with the four balances just read.
        var retirement = calculators.SimulateRetirement(new RetirementSimulationInput(
            year + 20, 240, 3_000m, 3.5m, 5m, balances.Ike, balances.Ikze, balances.Ppk, balances.Bonds));

        Assert.Equal(new TaxWrapperDefaults(year, 28_260m, 11_304m), defaults);
        Assert.Equal(new RetirementBalances(12_000m, 8_000m, 3_600m, 5_000m), balances);
        Assert.Equal((true, 20, false), (retirement.Valid, retirement.YearsToRetirement, retirement.Surplus));
        Assert.Equal(["IKE", "IKZE", "PPK", "Obligacje"], retirement.Breakdown.Select(row => row.Source));
        // 12,000 + 8,000 + 3,600 + 5,000 = 28,600. The chart has one point per year from now to
        // retirement inclusive, so 20 years give 21 points.
        Assert.Equal(28_600m, retirement.BreakdownCurrentSum);
        Assert.Equal(21, retirement.Chart.Count);
    }

    [Fact]
    public void Retirement_need_is_the_present_value_of_inflated_withdrawals_and_the_gap_a_monthly_saving()
    {
        // With current year 2026, this case has 10 years (120 months) to save, 120 withdrawals of
        // 1,000, zero rates, and balances of 50,000, 10,000, 0 and 10,000.
        var result = RetirementSimulatorService.Simulate(new RetirementSimulationInput(2036, 120, 1_000m, 0m, 0m, 50_000m, 10_000m, 0m, 10_000m), 2026);
        var grown = RetirementSimulatorService.Simulate(new RetirementSimulationInput(2028, 12, 1_000m, 10m, 10m, 0m, 100_000m, 0m, 0m), 2026);
        var past = RetirementSimulatorService.Simulate(new RetirementSimulationInput(2026, 12, 1_000m, 0m, 0m, 0m, 0m, 0m, 0m), 2026);

        // With zero rates the need is 120 × 1,000 = 120,000. The portfolios give 50,000 + 9,000 +
        // 10,000 = 69,000, leaving a 51,000 shortfall, which spread over 120 months is 425 a
        // month.
        Assert.Equal((120_000m, 69_000m, 51_000m, 425m), (result.TotalNeed, result.FromPortfoliosAtRetirement, result.Shortfall, result.MonthlySave));
        // Only IKZE is reduced: 10,000 counts as 9,000 in the retirement total, a 10% cut on
        // withdrawal.
        Assert.Equal(new RetirementBreakdownRow("IKZE", 10_000m, 9_000m, 10_000m), result.Breakdown[1]);
        // 69,000 covers 69 whole withdrawals of 1,000. Nothing is left over, so Remainder is null.
        Assert.Equal((69, null), (result.Withdrawal!.MonthsPaid, result.Withdrawal.Remainder));
        // Two years at 10% turn 100,000 of IKZE into 121,000. After the 10% cut that is 108,900,
        // which exceeds 12 × 1,210 = 14,520 and gives a surplus.
        Assert.Equal((121_000m, 108_900m, true), (grown.Breakdown[1].ValueAtRetirement, grown.FromPortfoliosAtRetirement, grown.Surplus));
        // The monthly target is inflated to retirement: 1,000 × 1.1² = 1,210.
        Assert.Equal(1_210m, grown.Withdrawal!.MonthlyTarget);
        Assert.Equal(12, grown.Withdrawal.MonthsPaid);
        // The remainder is above the bare 108,900 − 14,520 = 94,380, so the balance keeps earning
        // while it is paid out.
        Assert.True(grown.Withdrawal.Remainder > 108_900m - 12 * 1_210m);
        // Retiring in the current year leaves no saving period, and the input is reported invalid.
        Assert.False(past.Valid);
    }

    /// <summary>
    /// 19% of 5.75 is 1.0925, rounded down to 1.09. A negative reference rate gives the floor of
    /// 0.1.
    /// </summary>
    [Theory]
    [InlineData(5.75, 1.09)]
    [InlineData(-1, 0.1)]
    public void Oki_rate_is_19_percent_of_the_reference_rate_rounded_down_with_a_floor(double nbpRate, double expected) =>
        Assert.Equal((decimal)expected, OkiSimulatorService.ComputeOkiRate((decimal)nbpRate));

    [Fact]
    public void Oki_asset_tax_exempts_savings_first_and_investments_up_to_the_remaining_limit()
    {
        // 120,000 + 30,000 + 10,000 = 160,000. The first 25,000 is exempt as savings, and
        // investments use the remaining 75,000 of the 100,000 limit. That leaves 60,000 taxed at
        // 1%, which is 600.
        var tax = OkiSimulatorService.ComputeAssetTax(new OkiAssetTaxInput(120_000m, 30_000m, 10_000m, 1m, 100_000m, 25_000m));

        Assert.Equal(new OkiAssetTaxResult(25_000m, 75_000m, 60_000m, 600m, 1m), tax);
    }

    [Fact]
    public void Ppk_payout_returns_own_contributions_and_70_percent_of_the_employer_part()
    {
        // Own contributions are 2% of 8,000 over 12 months = 1,920, and the employer's are 1.5% =
        // 1,440.
        var result = PpkSimulatorService.Simulate(new PpkSimulationInput(8_000m, 2m, 1.5m, 12m, 19m, 0m, 0m, 12, 12, false, false, 3, 0, 4_806m, "auto"));

        // PIT is 12% of 1,440 = 172.80. The payout is 1,920 + 70% of 1,440 = 2,928, and the other
        // 30%, 432, goes to ZUS. Net cash is 2,928 − 1,920 − 172.80 = 835.20.
        Assert.Equal((1_920m, 1_440m, 172.80m, 2_928m, 432m, 835.20m, true),
            (result.Emp, result.Empr, result.Pit, result.Payout, result.ToZus, result.NetCash, result.NetCashPositive));
    }

    [Fact]
    public async Task Ike_beats_a_taxed_account_by_the_saved_belka_and_ikze_pays_back_pit_but_a_flat_exit_tax()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        var calculators = app.Get<IInvestCalculatorService>();

        var ike = calculators.SimulateIke(new IkeSimulationInput(2, 100m, 10_000m, 0m, 10m, 19m));
        var ikze = calculators.SimulateIkze(new IkzeSimulationInput(2, 100m, 10_000m, 0m, 10m, 12m, 10m, 19m));

        // Two yearly contributions of 10,000 at 10% grow to 12,100 + 11,000 = 23,100. The 3,100
        // gain taxed at 19% is 589, so a taxed account ends at 22,511 and IKE is ahead by the 589.
        Assert.Equal((20_000m, 23_100m, 589m, 22_511m, 589m, true), (ike.Contrib, ike.IkeNet, ike.BelkaTax, ike.TaxableNet, ike.Diff, ike.WorthIt));
        // Each year refunds 12% of 10,000 = 1,200, so 2,400 over two years. Exiting costs 10% of
        // 23,100 = 2,310, which leaves 20,790.
        Assert.Equal((1_200m, 2_400m, 2_310m, 20_790m), (ikze.Rows[1].Refund, ikze.Refund, ikze.IkzeTax, ikze.IkzeNet));
    }
}
