/*
 * Checks the investment module's bookkeeping end to end: trades, dividends, cash and manual
 * valuations per portfolio, average cost and realised profit per position, dividend tax by account
 * type, and daily value series built from stored closing prices and NBP rates. Each test creates a
 * fresh app with the investment test settings, builds portfolios and instruments through helper
 * calls, then reads detail, list, performance and series views and checks the money figures traced
 * below. Price and rate rows are written straight into the database with SQL, so the series depend
 * only on those rows.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Moduł Inwestycje (InvestViewModel): portfele, operacje, wyceny, szeregi czasowe i opakowania podatkowe.</summary>
public sealed class InvestTests
{
    [Fact]
    public async Task Broker_portfolio_keeps_trades_dividends_cash_and_manual_valuations_consistent()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var broker = await invest.PortfolioAsync("Konto maklerskie", "broker");
        var wdi = await invest.InstrumentAsync("wdi", "WDI.PL");
        await invest.SaveCashAsync(new InvestCashDraft(broker.Id, new DateOnly(2026, 1, 2), "DEPOSIT", 10_000m, "PLN", null));
        // Buys cost 10 × 100 + 5 = 1,005 and 10 × 120 + 5 = 1,205, so 20 units cost 2,210 and the
        // average is 110.5.
        await invest.TradeAsync(broker.Id, wdi.Id, "BUY", "2026-01-05", 10, 100m, 5m);
        await invest.TradeAsync(broker.Id, wdi.Id, "BUY", "2026-02-05", 10, 120m, 5m);
        // Selling 5 at 130 with a fee of 5 brings 645; against 5 × 110.5 = 552.5 that is 92.5
        // realised.
        await invest.TradeAsync(broker.Id, wdi.Id, "SELL", "2026-03-05", 5, 130m, 5m);
        // Gross 30 less 5.70 tax gives 24.30 net, which is what reaches the cash balance.
        await invest.SaveDividendAsync(new InvestDividendDraft(null, broker.Id, wdi.Id, new DateOnly(2026, 4, 1), 15, 30m, 5.70m, 24.30m, "PLN", null));
        var ppk = await invest.PortfolioAsync("PPK", "PPK", 1_000m);
        await invest.SaveValuationAsync(new InvestValuationDraft(null, ppk.Id, "2026-01", 1_300m, null));
        // A second valuation for the same month replaces the first, so only one record remains at
        // 1,500.
        await invest.SaveValuationAsync(new InvestValuationDraft(null, ppk.Id, "2026-01", 1_500m, "korekta"));

        var detail = await invest.GetPortfolioAsync(broker.Id);
        var position = Assert.Single(detail!.Positions);
        var performance = Assert.Single(await invest.ListPortfolioPerformanceAsync(broker.Id));
        var cash = await invest.ListCashAsync(broker.Id);
        var portfolios = await invest.ListPortfoliosAsync();
        var options = await invest.GetFormOptionsAsync();
        var overview = await invest.GetOverviewAsync();

        Assert.Equal(("WDI", "wdi.pl"), (wdi.Symbol, wdi.StooqTicker));
        // 15 units left at 110.5 give a cost basis of 1,657.5.
        Assert.Equal((15L, 110.5m, 1_657.5m, 92.5m), (position.Quantity, position.AvgCost, position.CostBasis, position.RealizedPl));
        Assert.Equal(10_000m - 1_005m - 1_205m + 645m + 24.30m, detail.Cash);
        // The performance view counts 5 × (130 - 110) = 100 before fees, then adds 24.30 net
        // dividends and subtracts 5 + 5 + 5 fees, giving 109.30.
        Assert.Equal((100m, 24.30m, 15m, 109.30m), (performance.RealizedPl, performance.DividendsNet, performance.FeesTotal, performance.TotalPl));
        // Three trades and one dividend each create an automatic cash row, and such rows cannot be
        // deleted directly.
        Assert.Equal(4, cash.Count(row => row.IsAuto));
        await Assert.ThrowsAsync<InvestValidationException>(() => invest.DeleteCashAsync(cash.First(row => row.IsAuto).Id));
        // PPK: 1,500 valued against 1,000 invested is 500 profit; the broker NAV equals its
        // 8,459.30 cash figure.
        Assert.Equal([("PPK", "PPK", 1_500m, 500m, true), ("Konto maklerskie", "BROKER", 8_459.30m, 116.80m, false)],
            portfolios.Select(p => (p.Name, p.AccountType, p.Nav, p.TotalPl, p.IsManualValuation)));
        Assert.Equal(["Konto maklerskie (Broker)", "PPK (PPK)"], options.Portfolios.Select(p => $"{p.Name} ({p.TypeLabel})").Order());
        Assert.Single(await invest.ListValuationsAsync(ppk.Id));
        // Totals: 1,500 + 8,459.30 = 9,959.30 and 500 + 116.80 = 616.80.
        Assert.Equal(new InvestSummary(2, 1, 9_959.30m, 8_459.30m, 616.80m, 1, 1), overview.Summary);
        var inUse = await Assert.ThrowsAsync<InvestValidationException>(() => invest.DeletePortfolioAsync(broker.Id));
        Assert.Equal("Portfel ma operacje — usuń je najpierw.", inUse.Message);

        var february = await invest.SaveValuationAsync(new InvestValuationDraft(null, ppk.Id, "2026-02", 1_400m, null));
        // Moving the February valuation onto January, which already has one, is refused on
        // year_month.
        var taken = await Assert.ThrowsAsync<InvestValidationException>(() => invest.SaveValuationAsync(new InvestValuationDraft(february.Id, ppk.Id, "2026-01", 1_400m, null)));
        Assert.Equal("year_month", taken.Field);
        Assert.Equal(["2026-01", "2026-02"], (await invest.ListValuationsAsync(ppk.Id)).Select(v => v.YearMonth).Order());
    }

    [Fact]
    public async Task Average_cost_restarts_after_a_position_is_closed_and_realised_gain_stays()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        var pkn = await invest.InstrumentAsync("PKN");
        // Buy 10 at 50 and sell 10 at 60, each with a fee of 2.
        await invest.TradeAsync(broker.Id, pkn.Id, "BUY", "2026-01-05", 10, 50m, 2m);
        await invest.TradeAsync(broker.Id, pkn.Id, "SELL", "2026-02-05", 10, 60m, 2m);
        var closed = Assert.Single(await invest.ListPortfolioPerformanceAsync(broker.Id));
        await invest.TradeAsync(broker.Id, pkn.Id, "BUY", "2026-03-05", 4, 70m, 2m);

        var reopened = Assert.Single((await invest.GetPortfolioAsync(broker.Id))!.Positions);

        // 10 × (60 - 50) = 100 before fees; minus 4 in fees is 96, which is 19.2% of the 500
        // bought.
        Assert.Equal((true, 0L, 100m, 4m, 96m, 19.2m), (closed.IsClosed, closed.Quantity, closed.RealizedPl, closed.FeesTotal, closed.TotalPl, closed.PlPct));
        // The new lot starts a fresh average of (4 × 70 + 2) / 4 = 70.5, while the 96 realised on
        // the closed lot (598 - 502) remains.
        Assert.Equal((4L, 70.5m, 96m), (reopened.Quantity, reopened.AvgCost, reopened.RealizedPl));
    }

    [Theory]
    [InlineData("BROKER", 5.70, 24.30)]
    [InlineData("IKE", 0, 30)]
    public async Task Dividend_tax_is_kept_only_outside_tax_free_wrappers(string accountType, double tax, double net)
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var portfolio = await invest.PortfolioAsync("Portfel", accountType);
        var instrument = await invest.InstrumentAsync("PZU");

        var dividend = await invest.SaveDividendAsync(new InvestDividendDraft(null, portfolio.Id, instrument.Id, new DateOnly(2026, 6, 1), 10, 30m, 5.70m, 24.30m, "PLN", null));

        // In IKE the supplied tax of 5.70 is dropped and the full 30 is net.
        Assert.Equal(((decimal)tax, (decimal)net), (dividend.Tax, dividend.Net));
        Assert.Equal((decimal)net, (await invest.GetPortfolioAsync(portfolio.Id))!.Cash);

        var other = await invest.PortfolioAsync("Drugi portfel", accountType);
        // Saving with the existing id moves the dividend to another portfolio, so the first one
        // falls back to 0.
        await invest.SaveDividendAsync(new InvestDividendDraft(dividend.Id, other.Id, instrument.Id, new DateOnly(2026, 6, 1), 10, 30m, 5.70m, 24.30m, "PLN", null));
        Assert.Equal([(portfolio.Id, 0m), (other.Id, (decimal)net)], (await invest.ListPortfoliosAsync()).Select(p => (p.Id, p.Nav)).OrderBy(p => p.Id));
    }

    [Fact]
    public async Task Time_series_values_positions_at_the_last_known_close_and_tracks_profit_against_deposits()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        var kghm = await invest.InstrumentAsync("KGH");
        var cdr = await invest.InstrumentAsync("CDR");
        // UTC date, so the day offsets line up with the dates the series reports.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        string Day(int daysAgo) => today.AddDays(-daysAgo).ToString("yyyy-MM-dd");
        await invest.SaveCashAsync(new InvestCashDraft(broker.Id, today.AddDays(-10), "DEPOSIT", 5_000m, "PLN", null));
        await invest.TradeAsync(broker.Id, kghm.Id, "BUY", Day(8), 20, 150m, 10m);
        await invest.TradeAsync(broker.Id, cdr.Id, "BUY", Day(6), 10, 100m);
        await invest.TradeAsync(broker.Id, kghm.Id, "SELL", Day(2), 5, 170m, 10m);
        // KGH closes at 150 and later 160 from stooq; the 999 close from bankier on the same day
        // is not used, or the positions checked below would not add up to 4,200.
        app.Scalar($"""
            INSERT INTO invest_prices (instrument_id, price_date, close_price, currency, source, fetched_at) VALUES
            ({kghm.Id}, '{Day(8)}', '150.0', 'PLN', 'stooq', '2026-01-01'), ({kghm.Id}, '{Day(4)}', '160.0', 'PLN', 'stooq', '2026-01-01'),
            ({kghm.Id}, '{Day(4)}', '999.0', 'PLN', 'bankier', '2026-01-01'), ({cdr.Id}, '{Day(6)}', '100.0', 'PLN', 'stooq', '2026-01-01')
            """);

        var euroBroker = await invest.SavePortfolioAsync(new InvestPortfolioDraft(null, "Broker EUR", "BROKER", "EUR", "", "", null, null));
        await invest.SaveCashAsync(new InvestCashDraft(euroBroker.Id, today.AddDays(-10), "DEPOSIT", 1_000m, "EUR", null));
        // One EUR rate 20 days back, used for the EUR deposit on the later days where no newer
        // rate is stored.
        app.Scalar($"""
            INSERT INTO nbp_fx_daily (code, rate_date, mid, table_type, table_no, effective_date, fetched_at, updated_at)
            VALUES ('EUR', '{Day(20)}', '4.25', 'A', '001/A/NBP/2026', '{Day(20)}', '2026-01-01', '2026-01-01')
            """);

        var series = await invest.GetTimeseriesAsync(broker.Id, "90");
        var account = await invest.GetAccountTimeseriesAsync("90");
        InvestTimeseriesPoint At(int daysAgo) => series.Points.Single(p => p.Date == today.AddDays(-daysAgo));

        // A 90-day range gives 91 points because both ends are included.
        Assert.Equal((91, 91), (series.Points.Count, account.Dates.Count));
        // Before any trade only the 5,000 deposit is held.
        Assert.Equal((5_000m, 0m), (At(9).Nav, At(9).Pl));
        // 20 × 150 = 3,000 in positions and 5,000 - 3,010 = 1,990 cash; the fee is the only loss.
        Assert.Equal((4_990m, 3_000m, -10m), (At(8).Nav, At(8).Positions, At(8).Pl));
        // KGH revalued at 160 (3,200) plus CDR at 100 (1,000), with 990 cash.
        Assert.Equal((5_190m, 4_200m), (At(4).Nav, At(4).Positions));
        // After selling 5 at 170 less 10 in fees, cash is 1,830 and 15 × 160 + 1,000 = 3,400 is
        // held at the last close; profit is 5,230 against the 5,000 deposited.
        Assert.Equal((5_230m, 3_400m, 230m), (At(0).Nav, At(0).Positions, At(0).Pl));
        // The account series adds the EUR portfolio at 1,000 × 4.25 = 4,250.
        Assert.Equal(At(0).Nav + 4_250m, account.TotalNav[^1]);
    }
}
