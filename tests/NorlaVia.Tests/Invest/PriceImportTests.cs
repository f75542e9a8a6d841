/*
 * Tests price refresh from the Stooq stub: a manual refresh for a portfolio's traded instruments,
 * the scheduled import run directly and as a hosted service after sign-out, the error path without
 * an API key, and CSV parsing. The stub's closes, 71.90 for PKN and 83.30 for WDI, drive the
 * asserted market values and NAVs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorlaVia.Application.Invest;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Odświeżanie notowań ze Stooq (zaślepka): ręcznie z modułu Invest i codziennie w tle.</summary>
public sealed class PriceImportTests
{
    [Fact]
    public async Task Refresh_downloads_daily_quotes_of_used_instruments_and_values_the_portfolio()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings(stubs));
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        var wdi = await invest.InstrumentAsync("WDI", "wdi.pl");
        var pkn = await invest.InstrumentAsync("PKN", "pkn.pl");
        var unknown = await invest.InstrumentAsync("XYZ", "xyz.pl");
        // CDR has a ticker but no trade, and no counter covers it. Only the three traded
        // instruments are considered.
        await invest.InstrumentAsync("CDR", "cdr.pl");
        await invest.TradeAsync(broker.Id, wdi.Id, "BUY", "2026-01-05", 10, 100m);
        await invest.TradeAsync(broker.Id, pkn.Id, "BUY", "2026-01-05", 20, 60m);
        await invest.TradeAsync(broker.Id, unknown.Id, "BUY", "2026-01-05", 1, 10m);

        var first = await invest.RefreshPricesAsync(broker.Id);
        var stored = app.Scalar($"SELECT COUNT(*) FROM invest_prices WHERE instrument_id = {wdi.Id}");
        var again = await invest.RefreshPricesAsync(broker.Id);
        var scheduled = await app.Get<IScheduledPriceImportService>().RunScheduledImportAsync();
        var detail = await invest.GetPortfolioAsync(broker.Id);

        // WDI and PKN are updated. XYZ has no quotes in the stub and counts as skipped, not as an
        // error.
        Assert.Equal((2, 1, 0), (first.Updated, first.Skipped, first.Errors));
        Assert.Contains("XYZ (xyz.pl): brak notowań", string.Join("\n", first.Messages));
        // A second refresh leaves WDI's row count unchanged, so existing dates are not stored
        // twice.
        Assert.Equal(stored, app.Scalar($"SELECT COUNT(*) FROM invest_prices WHERE instrument_id = {wdi.Id}"));
        Assert.Equal((2, 1), (again.Updated, again.Skipped));
        // The scheduled run that follows updates none of the three and skips them all.
        Assert.Equal((0, 3), (scheduled.Updated, scheduled.Skipped));
        Assert.Equal([("PKN", 71.90m, 1_438m), ("WDI", 83.30m, 833m), ("XYZ", null, null)],
            detail!.Positions.Select(p => (p.Symbol, p.LastPrice, p.MarketValue)));
        // Buys of 1,000 and 1,200 plus a 10 instrument with no deposit leave cash at −2,210. NAV
        // is 1,438 + 833 − 2,210, and XYZ adds nothing without a price.
        Assert.Equal(1_438m + 833m - 2_210m, detail.Nav);
    }

    [Fact]
    public async Task Daily_background_import_runs_at_the_scheduled_time_without_a_session()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        var settings = InvestTestData.Settings(stubs);
        settings["Prices:Enabled"] = "true";
        // With the schedule at 00:00, the import is due as soon as the hosted service starts.
        settings["Prices:ScheduleTime"] = "00:00";
        await using var app = await TestApp.CreateAsync(settings);
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var ike = await invest.PortfolioAsync("IKE", "IKZE");
        var pkn = await invest.InstrumentAsync("PKN", "pkn.pl");
        await invest.TradeAsync(ike.Id, pkn.Id, "BUY", "2026-01-05", 20, 60m);
        // Signing out shows that the background import does not need a user session.
        app.Get<NorlaVia.Application.Security.IUserSession>().SignOut();
        var hosted = Assert.Single(app.Services.GetServices<IHostedService>(), service => service is PriceImportBackgroundService);

        await hosted.StartAsync(CancellationToken.None);
        // Polls every 100 ms for up to about 10 seconds until the first price row appears.
        for (var i = 0; i < 100 && app.Scalar("SELECT COUNT(*) FROM invest_prices") == "0"; i++)
        {
            await Task.Delay(100);
        }

        await hosted.StopAsync(CancellationToken.None);
        Assert.Equal("71.9", app.Scalar($"SELECT close_price FROM invest_prices WHERE instrument_id = {pkn.Id} ORDER BY price_date DESC LIMIT 1"));
    }

    [Fact]
    public async Task Scheduled_import_values_the_portfolio_at_the_new_close()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings(stubs));
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var ike = await invest.PortfolioAsync("IKE", "IKE", 10_000m);
        var pkn = await invest.InstrumentAsync("PKN", "pkn.pl");
        // 100 shares at 58 leave 10,000 − 5,800 = 4,200 cash.
        await invest.TradeAsync(ike.Id, pkn.Id, "BUY", "2026-01-05", 100, 58m);
        app.Get<NorlaVia.Application.Security.IUserSession>().SignOut();

        await app.Get<IScheduledPriceImportService>().RunScheduledImportAsync();

        await app.SignInAsync();
        var detail = await invest.GetPortfolioAsync(ike.Id);
        // 100 × 71.90 = 7,190, and with the cash that gives a NAV of 11,390.
        Assert.Equal((7_190m, 11_390m), (detail!.Positions.Single().MarketValue, detail.Nav));
    }

    [Fact]
    public async Task Refresh_without_an_api_key_reports_each_instrument_as_an_error()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        var settings = InvestTestData.Settings(stubs);
        // A null key reaches the stub, whose reply is reported as an error for each instrument,
        // none of them updated.
        settings["Prices:ApiKey"] = null;
        await using var app = await TestApp.CreateAsync(settings);
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        var wdi = await invest.InstrumentAsync("WDI", "wdi.pl");
        await invest.TradeAsync(broker.Id, wdi.Id, "BUY", "2026-01-05", 10, 100m);

        var result = await invest.RefreshPricesAsync(null);

        Assert.Equal((0, 1), (result.Updated, result.Errors));
        Assert.Contains("WDI (wdi.pl): nieoczekiwana odpowiedź Stooq: Brak klucza API", string.Join("\n", result.Messages));
    }

    [Theory]
    [InlineData("Date,Open,High,Low,Close,Volume\n2026-12-07,10.5,11,10,10.8,1200\n2026-12-08,10.8,11.2,10.7,11.1,", "2026-12-08", 11.1, 2)]
    [InlineData("Data,Otwarcie,Najwyzszy,Najnizszy,Zamkniecie,Wolumen\r\n2026-12-07,10.5,11,10,10.8,1200\r\nnieczytelne,1,1,1,1,1\r\n", "2026-12-07", 10.8, 1)]
    [InlineData("Data,Zamkniecie\n2026-12-07,3.25\n", "2026-12-07", 3.25, 1)]
    [InlineData("Brak danych", null, null, 0)]
    public void Stooq_csv_is_read_by_its_header_in_either_language(string body, string? lastDate, double? lastClose, int rows)
    {
        var bars = PriceImportService.ParseCsv(body).Bars;

        Assert.Equal(rows, bars.Count);
        Assert.Equal((lastDate, (decimal?)lastClose), (bars.LastOrDefault()?.Date.ToString("yyyy-MM-dd"), bars.LastOrDefault()?.Close));
    }
}
