using NorlaVia.Application.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Obligacje skarbowe: zdarzenia, import historii BOŚ i odsetki z obligacjeskarbowe.pl (zaślepka).</summary>
public sealed class BondTests
{
    [Fact]
    public async Task Bos_history_import_builds_positions_and_interest_refresh_values_them_from_the_interest_table()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings(stubs));
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var bonds = await invest.PortfolioAsync("Obligacje", "OBLIGACJE");
        var file = InvestTestData.BosXlsx(app.DataDirectory,
            [new DateTime(2025, 3, 1), "Dyspozycja zakupu", "EDO0335", "1001", "EDO0335", 20, 2000m, "Zrealizowana", ""],
            [new DateTime(2025, 3, 1), "Zakup papierów", "EDO0335", "1002", "EDO0335", 20, -2000m, "Zrealizowana", ""],
            [null, "Zakup papierów", "COI0428", "1003", "COI0428", 10, "1 000,00", "Anulowana", "błędny rachunek"],
            [new DateTime(2025, 3, 1), "Zakup papierów", "EDO0335", "1002", "EDO0335", 20, -2000m, "Zrealizowana", ""],
            [new DateTime(2025, 9, 10), "Zakup papierów", "", "1004", "", 5, 500m, "Zrealizowana", ""],
            [new DateTime(2026, 3, 16), "Dyspozycja przedterminowego wykupu", "EDO0335", "1005", "EDO0335", 5, "512,50", "Zrealizowana", ""]);

        var first = await invest.ImportBondBosAsync(bonds.Id, file, "HistoriaDyspozycji.xlsx");
        var again = await invest.ImportBondBosAsync(bonds.Id, file, "HistoriaDyspozycji.xlsx");
        var events = await invest.ListBondEventsAsync(bonds.Id);
        var refresh = await invest.RefreshBondInterestAsync(bonds.Id);
        var position = Assert.Single(await invest.ListBondPositionsAsync(bonds.Id));
        var detail = await invest.GetPortfolioAsync(bonds.Id);
        var series = await invest.GetTimeseriesAsync(bonds.Id, "90");

        Assert.Equal((6, 4, 2, 1), (first.Total, first.Inserted, first.Skipped, first.Cancelled));
        Assert.Equal((0, 6), (again.Inserted, again.Skipped));
        Assert.Equal(["REDEEM_EARLY_QTY", "BUY_EXEC", "BUY_EXEC", "ORDER_BUY"], events.Select(e => e.NormalizedType));
        Assert.Equal(("COI0428", "CANCELLED"), (events[1].BondCode, events[1].Status));
        Assert.Equal(new DateOnly(2025, 3, 1), events[1].EventDate);

        // Okres odsetkowy EDO0335 zawierający dzisiejszy dzień: rok od 1 marca, 6,55% w pierwszym, potem 5,60%.
        var today = InvestTestData.TodayPoland();
        var start = new DateOnly(2025, 3, 1);
        while (start.AddYears(1) <= today)
        {
            start = start.AddYears(1);
        }

        var rate = start.Year == 2025 ? 6.55m : 5.60m;
        var accrued = Math.Round(rate * (today.DayNumber - start.DayNumber) / (start.AddYears(1).DayNumber - start.DayNumber), 2, MidpointRounding.AwayFromZero);
        Assert.True(refresh is { Updated: 1, Errors: 0 }, string.Join("; ", refresh.Messages));
        Assert.Equal(("EDO0335", 15L, 1500m), (position.BondCode, position.Qty, position.NominalValue));
        Assert.Equal((rate, 15 * (100m + accrued), new DateOnly(2035, 3, 1)), (position.CurrentRate, position.CurrentValue, position.MaturityDate));
        Assert.Equal(15 * (100m + accrued), detail!.Nav);
        Assert.Equal(detail.Nav, series.Points[^1].Nav);
    }
}
