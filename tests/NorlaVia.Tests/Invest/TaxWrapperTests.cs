/*
 * Tests tax-wrapper rules for investment portfolios: yearly IKE deposit limits from the global
 * config, IKZE PIT relief capped at the limit and computed at an allowed rate, and a Belka tax
 * ledger fed by moving tagged cash withdrawals into it. The limits and the PIT rate come from
 * configuration saved before the portfolio data, and the ledger is read after migration.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Opakowania podatkowe (IPortfolioTaxWrapperService): limity IKE, ulga PIT IKZE i rejestr Belki.</summary>
public sealed class TaxWrapperTests
{
    [Fact]
    public async Task Ike_deposits_are_refused_past_the_yearly_limit_or_without_one()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        await app.Get<IGlobalConfigService>().UpsertContributionLimitAsync(new ContributionLimitDto(2026, 28_260m, 11_304m, 16_956m, null));
        var invest = app.Get<IInvestService>();
        var ike = await invest.PortfolioAsync("IKE", "IKE");
        InvestCashDraft Deposit(int year, decimal amount) => new(ike.Id, new DateOnly(year, 5, 4), "DEPOSIT", amount, "PLN", null);

        await invest.SaveCashAsync(Deposit(2026, 20_000m));
        // 20,000 + 9,000 = 29,000 is 740 over the 28,260 limit, and the deposit is refused.
        var over = await Assert.ThrowsAsync<InvestValidationException>(() => invest.SaveCashAsync(Deposit(2026, 9_000m)));
        // A deposit in a year with no configured limit is refused rather than treated as
        // unlimited.
        var noLimit = await Assert.ThrowsAsync<InvestValidationException>(() => invest.SaveCashAsync(Deposit(2025, 100m)));
        // 20,000 + 8,260 fills the limit exactly, which is accepted and shows as 100% used.
        await invest.SaveCashAsync(Deposit(2026, 8_260m));
        var limits = await app.Get<IPortfolioTaxWrapperService>().GetContributionLimitsAsync(ike.Id);

        Assert.StartsWith("Przekroczono limit IKE 2026 o 740", over.Message);
        Assert.Equal("Brak ustawionego limitu IKE dla roku 2025.", noLimit.Message);
        Assert.Equal(new ContributionLimitYearRow(2026, 28_260m, 28_260m, 100m), Assert.Single(limits.Items));
    }

    [Fact]
    public async Task Ikze_pit_relief_is_capped_at_the_limit_and_uses_an_allowed_rate()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        await app.Get<IGlobalConfigService>().UpsertContributionLimitAsync(new ContributionLimitDto(2026, 28_260m, 11_304m, 16_956m, null));
        var invest = app.Get<IInvestService>();
        var taxes = app.Get<IPortfolioTaxWrapperService>();
        var ikze = await invest.PortfolioAsync("IKZE", "IKZE");
        var ike = await invest.PortfolioAsync("IKE", "IKE");
        await invest.SaveCashAsync(new InvestCashDraft(ikze.Id, new DateOnly(2026, 3, 1), "DEPOSIT", 6_000m, "PLN", null));
        await invest.SaveCashAsync(new InvestCashDraft(ikze.Id, new DateOnly(2026, 9, 1), "DEPOSIT", 6_000m, "PLN", null));

        await taxes.SavePitRateAsync(ikze.Id, 2026, 32m);
        // Only 12, 17 and 32 are accepted as PIT rates, so 20 is refused.
        var wrongRate = await Assert.ThrowsAsync<InvestValidationException>(() => taxes.SavePitRateAsync(ikze.Id, 2026, 20m));
        var settlement = await taxes.GetPitSettlementAsync(ikze.Id);

        // Deposits total 12,000, but relief counts only the 11,304 limit: 11,304 × 0.32 =
        // 3,617.28.
        Assert.Equal(new PitSettlementYearRow(2026, 12_000m, 0.32m, 11_304m, 100m, 3_617.28m), Assert.Single(settlement.Items));
        Assert.Equal((12_000m, 3_617.28m), (settlement.TotalContributions, settlement.TotalRelief));
        Assert.Equal("Nieprawidłowa stawka PIT (dozwolone: 12, 17, 32).", wrongRate.Message);
        // A PIT settlement is refused for an IKE portfolio.
        await Assert.ThrowsAsync<InvestValidationException>(() => taxes.GetPitSettlementAsync(ike.Id));
    }

    [Fact]
    public async Task Belka_tax_paid_from_cash_moves_into_the_yearly_ledger()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var taxes = app.Get<IPortfolioTaxWrapperService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        await invest.SaveCashAsync(new InvestCashDraft(broker.Id, new DateOnly(2025, 4, 30), "WITHDRAW", 190m, "PLN", "TAX:BELKA 2024"));
        await invest.SaveCashAsync(new InvestCashDraft(broker.Id, new DateOnly(2026, 4, 30), "WITHDRAW", 95m, "PLN", "TAX:BELKA 2025"));
        await invest.SaveCashAsync(new InvestCashDraft(broker.Id, new DateOnly(2026, 5, 2), "WITHDRAW", 300m, "PLN", "wypłata"));

        // Withdrawals whose notes start with the TAX:BELKA tag are moved out of cash into the
        // ledger, and the plain withdrawal stays.
        await taxes.MigrateBelkaFromCashAsync(broker.Id);
        await taxes.SaveBelkaYearAsync(broker.Id, 2023, 50m, "PIT-38");
        var ledger = await taxes.GetBelkaLedgerAsync(broker.Id);

        // The ledger lists the 190 under 2025 and the 95 under 2026, the years of their cash
        // dates, newest first, along with the 2023 entry added by hand. The filter drops rows with
        // no amount.
        Assert.Equal([(2026, 95m), (2025, 190m), (2023, 50m)], ledger.Items.Where(row => row.Amount > 0).Select(row => (row.TaxYear, row.Amount)));
        Assert.Equal(335m, ledger.Total);
        Assert.Equal(335m, await taxes.GetBelkaTotalAsync(broker.Id));
        Assert.Equal(["wypłata"], (await invest.ListCashAsync(broker.Id)).Select(row => row.Note));
        // A 2,000 cost sold for 2,500 is a 500 gain, taxed at 19% = 95, leaving 2,405.
        Assert.Equal(new BelkaTxnSimulation(500m, 95m, 2_405m), taxes.SimulateBelkaTransaction(2_000m, 2_500m));
    }
}
