/*
 * Covers bond portfolios: importing an order-history spreadsheet into events and positions, and
 * valuing them from an interest table served by the stub server. It checks that imported events
 * stay locked while manual ones count in the KPI and profit. It also covers the static parsers
 * that turn raw sheet cells into types, statuses, amounts, quantities, dates and accrued interest.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Obligacje skarbowe: zdarzenia, import historii BOŚ i odsetki z obligacjeskarbowe.pl (zaślepka).</summary>
public sealed class BondTests
{
    [Fact]
    public async Task Bos_history_import_builds_positions_and_interest_refresh_values_them_from_the_interest_table()
    {
        // Starts the stub services first, since the settings passed to the app point at them.
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings(stubs));
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var bonds = await invest.PortfolioAsync("Obligacje", "OBLIGACJE");
        // The six rows are an order and its execution for 20 EDO0335, a cancelled COI0428 row with
        // no date, a repeat of execution 1002, a row with no bond code and a redemption of 5.
        var file = InvestTestData.BosXlsx(app.DataDirectory,
            [new DateTime(2025, 3, 1), "Dyspozycja zakupu", "EDO0335", "1001", "EDO0335", 20, 2000m, "Zrealizowana", ""],
            [new DateTime(2025, 3, 1), "Zakup papierów", "EDO0335", "1002", "EDO0335", 20, -2000m, "Zrealizowana", ""],
            [null, "Zakup papierów", "COI0428", "1003", "COI0428", 10, "1 000,00", "Anulowana", "błędny rachunek"],
            [new DateTime(2025, 3, 1), "Zakup papierów", "EDO0335", "1002", "EDO0335", 20, -2000m, "Zrealizowana", ""],
            [new DateTime(2025, 9, 10), "Zakup papierów", "", "1004", "", 5, 500m, "Zrealizowana", ""],
            [new DateTime(2026, 3, 16), "Dyspozycja przedterminowego wykupu", "EDO0335", "1005", "EDO0335", 5, "512,50", "Zrealizowana", ""]);

        // Four rows are inserted and two skipped, the repeated 1002 and the codeless row;
        // importing the same file again skips all six.
        var first = await invest.ImportBondBosAsync(bonds.Id, file, "HistoriaDyspozycji.xlsx");
        var again = await invest.ImportBondBosAsync(bonds.Id, file, "HistoriaDyspozycji.xlsx");
        var events = await invest.ListBondEventsAsync(bonds.Id);
        var refresh = await invest.RefreshBondInterestAsync(bonds.Id);
        var position = Assert.Single(await invest.ListBondPositionsAsync(bonds.Id));
        var detail = await invest.GetPortfolioAsync(bonds.Id);
        var series = await invest.GetTimeseriesAsync(bonds.Id, "90");

        Assert.Equal((6, 4, 2, 1), (first.Total, first.Inserted, first.Skipped, first.Cancelled));
        Assert.Equal((0, 6), (again.Inserted, again.Skipped));
        // Events come latest first; the cancelled row is stored as a BUY_EXEC with the same date
        // as the rows before it.
        Assert.Equal(["REDEEM_EARLY_QTY", "BUY_EXEC", "BUY_EXEC", "ORDER_BUY"], events.Select(e => e.NormalizedType));
        Assert.Equal(("COI0428", "CANCELLED"), (events[1].BondCode, events[1].Status));
        Assert.Equal(new DateOnly(2025, 3, 1), events[1].EventDate);

        // Okres odsetkowy EDO0335 zawierający dzisiejszy dzień: rok od 1 marca, 6,55% w pierwszym, potem 5,60%.
        var today = InvestTestData.TodayPoland();
        var start = new DateOnly(2025, 3, 1);
        // Steps the purchase date forward a year at a time until it starts the yearly period that
        // contains today.
        while (start.AddYears(1) <= today)
        {
            start = start.AddYears(1);
        }

        var rate = start.Year == 2025 ? 6.55m : 5.60m;
        // Accrued interest per 100 nominal is rate × days elapsed / days in the period, rounded to
        // cents; 73 days into a 365-day 5.60% year gives 5.60 × 73 / 365 = 1.12.
        var accrued = Math.Round(rate * (today.DayNumber - start.DayNumber) / (start.AddYears(1).DayNumber - start.DayNumber), 2, MidpointRounding.AwayFromZero);
        Assert.True(refresh is { Updated: 1, Errors: 0 }, string.Join("; ", refresh.Messages));
        // Only the executed EDO0335 buy makes the position: 20 bought − 5 redeemed = 15, with a
        // nominal of 15 × 100 = 1500. The order and the cancelled row add nothing.
        Assert.Equal(("EDO0335", 15L, 1500m), (position.BondCode, position.Qty, position.NominalValue));
        // The position is valued at 15 × (100 + accrued), for example 15 × 101.12 = 1516.80, with
        // maturity ten years after purchase. NAV and the last 90-day series point equal this
        // value.
        Assert.Equal((rate, 15 * (100m + accrued), new DateOnly(2035, 3, 1)), (position.CurrentRate, position.CurrentValue, position.MaturityDate));
        Assert.Equal(15 * (100m + accrued), detail!.Nav);
        Assert.Equal(detail.Nav, series.Points[^1].Nav);
    }
    [Fact]
    public async Task Manual_bond_events_join_the_kpi_while_imported_ones_change_only_by_reimport_or_reset()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var invest = app.Get<IInvestService>();
        var bonds = await invest.PortfolioAsync("Obligacje", "OBLIGACJE");
        var file = InvestTestData.BosXlsx(app.DataDirectory,
            ["2025-04-02", "Zakup papierów", "COI0428", "7", "COI0428", 10, "1 000,00", "Zrealizowana", ""],
            ["2026-04-02", "Wypłata środków z tytułu odsetek", "COI0428", "8", "COI0428", "", "63,00", "Zrealizowana", ""],
            ["2026-04-02", "Pobranie podatku", "COI0428", "9", "COI0428", "", "-11,97", "Zrealizowana", ""]);
        await invest.ImportBondBosAsync(bonds.Id, file, "bos.xlsx");
        var coi = Assert.Single(await invest.ListBondInstrumentsAsync());

        // A manual fee with a lowercase type and currency, saved as FEE, REALIZED, PLN and not
        // imported.
        var fee = await invest.SaveBondEventAsync(new BondEventDraft(null, bonds.Id, coi.Id, new DateOnly(2026, 4, 3), "fee", "", null, 2.50m, "pln", "opłata za przelew"));
        var imported = (await invest.ListBondEventsAsync(bonds.Id)).First(e => e.IsImported);
        // Imported events can only be removed by reimporting, so deleting one is refused.
        var locked = await Assert.ThrowsAsync<InvestValidationException>(() => invest.DeleteBondEventAsync(imported.Id));
        var kpi = await invest.GetBondKpiAsync(bonds.Id);
        var batch = Assert.Single(await invest.ListBondImportBatchesAsync(bonds.Id));
        var spare = await invest.PortfolioAsync("Obligacje rodziców", "OBLIGACJE");
        async Task<decimal> TotalPlAsync() => (await invest.ListPortfoliosAsync()).Single(p => p.Id == bonds.Id).TotalPl;
        // Resaves the same fee, by its id, under the given portfolio.
        Task MoveFeeAsync(int portfolioId) => invest.SaveBondEventAsync(new BondEventDraft(fee.Id, portfolioId, coi.Id, new DateOnly(2026, 4, 3), "fee", "", null, 2.50m, "pln", "opłata za przelew"));
        var withFee = await TotalPlAsync();
        await MoveFeeAsync(spare.Id);
        var feeMoved = await TotalPlAsync();
        await MoveFeeAsync(bonds.Id);
        var reset = await invest.ResetBondPortfolioAsync(bonds.Id);

        Assert.Equal(("COI0428", "COI0428", "COI0428-COI0428"), (coi.BondCode, coi.BondSeries, coi.Symbol));
        Assert.Equal(("FEE", "REALIZED", "PLN", false), (fee.NormalizedType, fee.Status, fee.Currency, fee.IsImported));
        Assert.Equal("Zdarzenia z importu można usunąć tylko przez ponowny import.", locked.Message);
        // The KPI row carries the 1000 purchase, the 63 interest, the 11.97 tax as a positive
        // figure and the 2.50 manual fee.
        Assert.Equal(new BondKpiRow(coi.Id, "COI0428", "COI0428", "COI0428-COI0428", 1_000m, 0m, 63m, 0m, 11.97m, 2.50m), Assert.Single(kpi.Items));
        Assert.Equal(("bos.xlsx", 3, 3, "OK"), (batch.SourceFilename, batch.RowsTotal, batch.RowsInserted, batch.Status));
        // Moving the fee out raises this portfolio's total P/L by exactly 2.50.
        Assert.Equal(withFee + 2.50m, feeMoved);
        // Before the reset the portfolio held four events, the three imported and the fee, and one
        // import batch.
        Assert.Equal(new BondResetResult(4, 1), reset);
        Assert.Empty(await invest.ListBondEventsAsync(bonds.Id));
    }

    [Theory]
    [InlineData("Dyspozycja zakupu", "ORDER_BUY")]
    [InlineData("Wykup papierów", "REDEEM_MATURITY_QTY")]
    [InlineData("Wykup - wypłata kapitału", "REDEEM_MATURITY_PRINCIPAL")]
    [InlineData("Wypłata środków z tytułu odsetek", "INTEREST")]
    [InlineData("Pobranie podatku", "TAX_WITHHOLDING")]
    [InlineData("Opłata za przedterminowy wykup", "FEE")]
    [InlineData("Zamiana obligacji", "OTHER")]
    public void Bos_order_kinds_map_to_bond_event_types(string rawType, string expected) =>
        Assert.Equal(expected, BondBosRowParser.NormalizeType(rawType));

    [Theory]
    [InlineData("Zrealizowana", "REALIZED")]
    [InlineData("Anulowana", "CANCELLED")]
    [InlineData("Odrzucona", "CANCELLED")]
    [InlineData("W realizacji", "PENDING")]
    public void Bos_statuses_map_to_realized_cancelled_or_pending(string raw, string expected) =>
        Assert.Equal(expected, BondBosRowParser.NormalizeStatus(raw));

    /// <summary>
    /// Both separator styles give the amount, and the quantity is that amount rounded, so 1234.56
    /// and 1234.5 both become 1235; an empty cell is 0 with no quantity.
    /// </summary>
    [Theory]
    [InlineData("1 234,56 PLN", 1234.56, 1235L)]
    [InlineData("1,234.5", 1234.5, 1235L)]
    [InlineData("", 0, null)]
    public void Bos_amounts_and_quantities_accept_polish_number_formats(string raw, double amount, long? qty)
    {
        Assert.Equal((decimal)amount, BondBosRowParser.NormalizeAmount(raw));
        Assert.Equal(qty, BondBosRowParser.NormalizeQty(raw));
    }

    /// <summary>
    /// 46114 is read as a spreadsheet serial day number, and text that is not a date gives null.
    /// </summary>
    [Theory]
    [InlineData("2026-04-02", "2026-04-02")]
    [InlineData("46114", "2026-04-02")]
    [InlineData("wczoraj", null)]
    public void Bos_dates_are_read_from_iso_polish_or_serial_form(string raw, string? expected) =>
        Assert.Equal(expected, BondBosRowParser.NormalizeDate(raw)?.ToString("yyyy-MM-dd"));

    /// <summary>
    /// The first and third rows expect the value stored under the as-of date itself. In the second
    /// the as-of date has no key, and the expected 0.60 is the value under an earlier date.
    /// </summary>
    [Theory]
    [InlineData("2026-12-10", "2026-12-01", 1.00)]
    [InlineData("2026-12-02", "2026-11-04", 0.60)]
    [InlineData("2026-12-03", "2026-11-10", 0.95)]
    public void Accrued_interest_is_read_at_today_shifted_back_by_the_purchase_day(string asOf, string purchase, double expected)
    {
        var table = new BondInterestTableData("EDO0335", 5.60m, new Dictionary<DateOnly, decimal>
        {
            [new DateOnly(2026, 11, 26)] = 0.60m,
            [new DateOnly(2026, 11, 30)] = 0.75m,
            [new DateOnly(2026, 12, 3)] = 0.95m,
            [new DateOnly(2026, 12, 10)] = 1.00m,
        });

        Assert.Equal((decimal)expected, BondInterestPdfParser.LookupAccrued(table, DateOnly.Parse(asOf), DateOnly.Parse(purchase)));
    }
}
