/*
 * Tests loss alerts on stock positions. A position alerts when its last close has fallen from the
 * average cost by at least an effective threshold. That threshold is the global percentage unless
 * a per-position override changes it or switches it off, and turning alerts off globally silences
 * all positions. The pending reminder dialog is offered until it is marked as shown.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Alerty strat pozycji (IPositionLossAlertService): próg globalny, wyjątki per pozycja i dialog raz dziennie.</summary>
public sealed class PositionLossAlertTests
{
    [Fact]
    public async Task Position_below_the_threshold_raises_an_alert_that_overrides_tune_or_silence()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var alerts = app.Get<IPositionLossAlertService>();
        var broker = await invest.PortfolioAsync("Broker", "BROKER");
        var wdi = await invest.InstrumentAsync("WDI");
        var pkn = await invest.InstrumentAsync("PKN");
        await invest.TradeAsync(broker.Id, wdi.Id, "BUY", "2026-01-05", 10, 100m);
        // WDI will drop 15% from its average and PKN only 5%, so only WDI crosses the default 10%
        // threshold.
        await invest.TradeAsync(broker.Id, pkn.Id, "BUY", "2026-01-05", 10, 60m);
        app.Scalar($"""
            INSERT INTO invest_prices (instrument_id, price_date, close_price, currency, source, fetched_at) VALUES
            ({wdi.Id}, '2026-02-02', '85.0', 'PLN', 'stooq', '2026-02-02'), ({pkn.Id}, '2026-02-02', '57.0', 'PLN', 'stooq', '2026-02-02')
            """);

        var byDefault = await alerts.ListActiveAlertsAsync();
        var reminder = await alerts.GetPendingDialogReminderAsync();
        await alerts.MarkDialogShownAsync();
        // Once marked shown, no reminder is pending again within the test.
        var afterShown = await alerts.GetPendingDialogReminderAsync();
        // Raising WDI's threshold to 20% puts its 15% drop below the bar, so the list is empty.
        await alerts.SaveOverrideAsync(new PositionLossAlertOverrideDto(broker.Id, wdi.Id, true, 20m));
        var wider = await alerts.ListActiveAlertsAsync();
        // PKN's 5% drop breaches a 4% override. Then WDI's override is switched off, so only PKN
        // alerts.
        await alerts.SaveOverrideAsync(new PositionLossAlertOverrideDto(broker.Id, pkn.Id, true, 4m));
        await alerts.SaveOverrideAsync(new PositionLossAlertOverrideDto(broker.Id, wdi.Id, false, null));
        var tuned = await alerts.ListActiveAlertsAsync();
        await alerts.ClearOverrideAsync(broker.Id, wdi.Id);
        // With PKN's 4% override still saved, disabling alerts globally still empties the list, so
        // the global switch wins.
        await alerts.SaveSettingsAsync(new PositionLossAlertSettingsDto(false, 10m));
        var disabled = await alerts.ListActiveAlertsAsync();

        var alert = Assert.Single(byDefault);
        Assert.Equal(("WDI", 100m, 85m, 15m, 10m), (alert.Symbol, alert.AvgCost, alert.LastPrice, alert.DropPctFromAvg, alert.ThresholdPct));
        Assert.StartsWith("1 pozycja akcyjna spadła poniżej progu strat. WDI (−15", reminder!.Message);
        Assert.Null(afterShown);
        Assert.Empty(wider);
        Assert.Equal([("PKN", 4m)], tuned.Select(a => (a.Symbol, a.ThresholdPct)));
        Assert.Null(await alerts.GetOverrideAsync(broker.Id, wdi.Id));
        Assert.Empty(disabled);
    }

    [Theory]
    [InlineData(true, 10, null, null, 100, 90, 10.0, true)]
    [InlineData(true, 10, null, null, 100, 90.01, 10.0, false)]
    [InlineData(true, 10, true, 150.0, 100, 1, 99.0, true)]
    [InlineData(true, 10, true, 0.01, 100, 99.95, 0.1, false)]
    [InlineData(true, 10, false, 5.0, 100, 50, null, false)]
    [InlineData(false, 10, true, 5.0, 100, 50, null, false)]
    public void Effective_threshold_is_clamped_and_an_override_can_switch_it_off(
        bool globalEnabled, double defaultPct, bool? overrideEnabled, double? overridePct, double avgCost, double lastPrice, double? threshold, bool breached)
    {
        var effective = PositionLossAlertRules.ResolveEffectiveDropPct(globalEnabled, (decimal)defaultPct, overrideEnabled, (decimal?)overridePct);

        Assert.Equal((decimal?)threshold, effective);
        Assert.Equal(breached, effective is { } pct && PositionLossAlertRules.IsBreached((decimal)avgCost, (decimal)lastPrice, pct));
    }
}
