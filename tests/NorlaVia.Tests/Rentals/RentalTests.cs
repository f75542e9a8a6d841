/*
 * Covers rentals through IRentalService: cost types, contracts and their costs, monthly
 * settlements priced per cost kind, meter readings pasted as text, validation, and properties made
 * from real-estate assets. Each test builds a property, a tenant and an active contract starting
 * January 2026 with ContractAsync, and adds costs with Cost. A settlement for a month is then
 * generated from a map of cost type id to quantity or meter reading. The paste preview and parse
 * methods are called on the RentalService class, reached by a cast.
 */
using NorlaVia.Application.Rentals;
using NorlaVia.Infrastructure.Rentals;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Rentals;

public sealed class RentalTests
{
    /// <summary>
    /// Start date shared by every contract and contract cost in these tests.
    /// </summary>
    private static readonly DateOnly January = new(2026, 1, 1);

    [Fact]
    public async Task Meter_readings_pasted_as_text_feed_a_settlement_that_is_listed_and_shown()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var rentals = app.Get<IRentalService>();
        // Seeding returns how many default cost types it added: 7 the first time and 0 on the
        // repeat call asserted below, so it adds no duplicates.
        var seeded = await rentals.SeedDefaultCostTypesAsync();
        var types = (await rentals.ListCostTypesAsync()).ToDictionary(type => type.Name, type => type.Id);
        var contract = await ContractAsync(rentals, 2000m, 32m);
        await rentals.SaveContractCostAsync(contract.Id, Cost(types["Administracja / wspólnota"], "FIXED", null, 300m));
        // Meter costs carry a rate and an initial reading: water costs 12 per unit from 100, power
        // 0.9 per unit from 5000.
        await rentals.SaveContractCostAsync(contract.Id, Cost(types["Woda"], "METER", 12m, null, 100m));
        await rentals.SaveContractCostAsync(contract.Id, Cost(types["Prąd"], "METER", 0.9m, null, 5000m));
        // Five lines: a tab-separated value with a decimal comma, a semicolon with a space-grouped
        // number, an unknown meter, a repeated meter, and a line with no value.
        var pasted = "Woda\t112,5\nPrąd; 5 100\nGaz 7\nWoda 113\nnotatka\n";

        // The preview keeps the two good readings, 112.5 and 5100. It also reports the number
        // format it found: comma decimals, space grouping, one decimal place. The parse call
        // returns the per-line errors and the unrecognised text.
        var preview = await ((RentalService)rentals).PreviewCsvPasteAsync(pasted, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), contract.Id);
        var parsed = await ((RentalService)rentals).ParseCsvPasteAsync(pasted, new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), contract.Id);
        // Only the preview readings go into the settlement, keyed by cost type id, so the rejected
        // lines have no effect on it.
        var generated = await rentals.GenerateSettlementAsync(contract.Id, 2026, 1, preview.Readings.ToDictionary(reading => reading.CostTypeId, reading => (decimal?)reading.Value));
        var listed = (await rentals.ListSettlementsAsync()).Single();
        var shown = (await rentals.GetSettlementAsync(listed.Id))!;
        var february = await rentals.GetSettlementQuantityInputsAsync(contract.Id, 2026, 2);
        var options = await rentals.GetFormOptionsAsync();

        Assert.Equal((7, 0), (seeded, await rentals.SeedDefaultCostTypesAsync()));
        Assert.Equal([("Woda", 112.5m), ("Prąd", 5100m)], preview.Readings.Select(reading => (reading.Label, reading.Value)));
        Assert.Equal((",", " ", 1), (preview.DecimalSeparator, preview.SpaceGroupSeparator, preview.Decimals));
        Assert.Equal(("notatka", "Linia 3: Nieznany licznik „Gaz” w umowach okresu.\nLinia 4: Powtórzony odczyt licznika „Woda”.\nLinia 5: Brak wartości odczytu."), (parsed.UnrecognizedLines, parsed.Errors));
        // Water gives 112.5 − 100 = 12.5 units × 12 = 150, and power gives 5100 − 5000 = 100 units
        // × 0.9 = 90. The fixed fee is 300 at quantity 1. Rent 2000 splits into 170 tax and 1830
        // net, and the total 2370 equals 1830 + 300 + 150 + 90.
        Assert.Equal((2370m, 2000m, 170m, 1830m), (generated.TotalAmount, generated.RentAmount, generated.RentTax, generated.RentNet));
        Assert.Equal(("U/1/2026", "Kawalerka", "Jan Nowak", "2026-01", "Szkic", 2370m), (listed.ContractNo, listed.PropertyName, listed.TenantName, listed.PeriodLabel, listed.StatusLabel, listed.TotalAmount));
        Assert.Equal([("Administracja / wspólnota", 1m, 300m), ("Woda", 12.5m, 150m), ("Prąd", 100m, 90m)], shown.Items.Select(item => (item.Label, item.Quantity!.Value, item.Amount)));
        // The contract label joins contract number, property name and tenant name with middle
        // dots. All seven seeded types are enabled, and the default currency is PLN.
        Assert.Equal(("U/1/2026 · Kawalerka · Jan Nowak", 7, "PLN"), (options.ActiveContracts.Single().Label, options.EnabledCostTypes.Count, options.DefaultCurrency));
        // February's inputs take January's readings as the previous meter values, 112.5 and 5100.
        Assert.Equal([("Woda", 112.5m), ("Prąd", 5100m)], february.Select(input => (input.Label, input.PreviousMeterReading!.Value)));
    }

    [Fact]
    public async Task Each_cost_kind_prices_its_line_and_adjustments_survive_a_recalculation()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var rentals = app.Get<IRentalService>();
        var contract = await ContractAsync(rentals, 1000m, 40m);
        // Each call creates its own cost type of the given kind and attaches it to the contract,
        // optionally ending on 'to'.
        async Task AddAsync(string name, string kind, decimal? rate, decimal? fee, decimal? initial = null, DateOnly? to = null)
        {
            var type = await rentals.SaveCostTypeAsync(new RentalCostTypeDraft(null, name, kind, "jedn.", true, 0));
            await rentals.SaveContractCostAsync(contract.Id, Cost(type.Id, kind, rate, fee, initial) with { AppliesTo = to });
        }

        await AddAsync("Opłata stała", "FIXED", null, 200m);
        await AddAsync("Sprzątanie", "AREA", 2.5m, 10m);
        await AddAsync("Śmieci", "PERSON", 30m, null);
        await AddAsync("Gaz", "METER", 2m, null, 900m);
        await AddAsync("Naprawa", "INVOICE", null, null);
        // This cost ends on 2025-12-31, before the January 2026 period, so it is not priced.
        await AddAsync("Stara opłata", "FIXED", null, 999m, to: new DateOnly(2025, 12, 31));
        var types = (await rentals.ListCostTypesAsync()).ToDictionary(type => type.Name, type => type.Id);
        // Quantities by type: 3 persons, a gas reading of 50, and an invoice of 123.45. The fixed
        // and area costs need no quantity.
        var quantities = new Dictionary<long, decimal?> { [types["Śmieci"]] = 3m, [types["Gaz"]] = 50m, [types["Naprawa"]] = 123.45m };

        // Fixed 200; area 40 × 2.5 + 10 = 110; persons 3 × 30 = 90. The gas reading of 50 is below
        // the initial 900, so it is treated as a meter reset and bills 50 × 2 = 100. Invoice
        // 123.45. The lines sum to 623.45, and the total 1538.45 is 85 below rent plus lines, the
        // same share of rent shown as tax in the first test (170 of 2000).
        var first = await rentals.GenerateSettlementAsync(contract.Id, 2026, 1, quantities);
        // A −38.45 adjustment is added to the draft settlement.
        await rentals.AddSettlementAdjustmentAsync(first.Id, "Korekta", -38.45m, "uzgodnienie");
        // Generating the same month again recalculates it and keeps the adjustment as a sixth
        // item: 1538.45 − 38.45 = 1500. Only one settlement is listed afterwards.
        var recalculated = await rentals.GenerateSettlementAsync(contract.Id, 2026, 1, quantities);
        // The status is given in lower case and accepted. Once approved, the settlement can be
        // neither regenerated nor deleted; both attempts fail on 'status'.
        await rentals.UpdateSettlementStatusAsync(first.Id, "approved");

        Assert.Equal(1538.45m, first.TotalAmount);
        Assert.Equal(
            [("Gaz", 100m), ("Naprawa", 123.45m), ("Opłata stała", 200m), ("Sprzątanie", 110m), ("Śmieci", 90m)],
            first.Items.Select(item => (item.Label, item.Amount)));
        Assert.Equal((1500m, 6), (recalculated.TotalAmount, recalculated.Items.Count));
        Assert.Contains("\"meter_reset\":true", app.Scalar("SELECT params_json FROM rental_settlement_items WHERE label = 'Gaz'"));
        Assert.Equal("status", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.GenerateSettlementAsync(contract.Id, 2026, 1, quantities))).Field);
        Assert.Equal("status", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.DeleteSettlementAsync(first.Id))).Field);
        var summary = (await rentals.GetOverviewAsync()).Summary;
        // The summary shows active rent of 1000, one settlement and no drafts.
        Assert.Equal(("Zatwierdzone", 1000m, 1, 0), ((await rentals.ListSettlementsAsync()).Single().StatusLabel, summary.ActiveRentTotal, summary.SettlementsCount, summary.DraftSettlements));
    }

    [Fact]
    public async Task Records_in_use_and_invalid_drafts_are_refused()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var rentals = app.Get<IRentalService>();
        var contract = await ContractAsync(rentals, 1500m, null);
        var type = await rentals.SaveCostTypeAsync(new RentalCostTypeDraft(null, "Woda", "METER", "m3", true, 0));
        await rentals.SaveContractCostAsync(contract.Id, Cost(type.Id, "METER", 10m, null, 0m));
        // A valid contract draft used as the base; each refused case changes one field.
        var draft = new RentalContractDraft(null, contract.PropertyId, contract.TenantId, "U/2", null, January, null, true, "ACTIVE", 100m, "PLN", 10, null, false, "");

        // The property, tenant and cost type are all used by the contract, so deleting any of them
        // fails on 'id'.
        Assert.Equal("id", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.DeletePropertyAsync(contract.PropertyId))).Field);
        Assert.Equal("id", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.DeleteTenantAsync(contract.TenantId))).Field);
        Assert.Equal("id", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.DeleteCostTypeAsync(type.Id))).Field);
        // Payment day 29 and status OPEN are both refused.
        Assert.Equal("payment_day", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.SaveContractAsync(draft with { PaymentDay = 29 }))).Field);
        Assert.Equal("status", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.SaveContractAsync(draft with { Status = "OPEN" }))).Field);
        // A second cost type named 'Woda' is refused on 'name' even though it has another kind.
        Assert.Equal("name", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.SaveCostTypeAsync(new RentalCostTypeDraft(null, "Woda", "FIXED", "m3", true, 0)))).Field);
        // An email without an @ fails on 'email', and month 13 fails on period_month.
        Assert.Equal("email", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.SaveTenantAsync(new RentalTenantDraft(null, "PERSON", "Anna", "anna.example.pl", null, null, null)))).Field);
        Assert.Equal("period_month", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.GetSettlementQuantityInputsAsync(contract.Id, 2026, 13))).Field);
    }

    [Fact]
    public async Task A_property_is_created_from_an_unlinked_real_estate_asset_and_links_it()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var rentals = app.Get<IRentalService>();
        // A real-estate asset with an area and address parts is inserted directly in the signed-in
        // organisation.
        var assetId = long.Parse(app.Scalar($"""
            INSERT INTO assets (account_id, user_id, name, asset_type, currency, is_active, sort_order, area_sqm, address, city, postal_code, created_at, updated_at)
            VALUES ({app.Bootstrap.OrganizationAccountId}, {app.Bootstrap.UserId}, 'Mieszkanie na Woli', 'REAL_ESTATE', 'PLN', 1, 0, '48.5', 'ul. Wolska 5', 'Warszawa', '01-001', '2026-01-01', '2026-01-01') RETURNING id;
            """));
        var offered = (await rentals.GetFormOptionsAsync()).UnlinkedAssets;

        // A blank name with an asset id takes its name from the asset. The address is built as
        // 'address, city postcode', and area_sqm 48.5 is copied into AreaM2.
        var property = await rentals.SavePropertyAsync(new RentalPropertyDraft(null, "", null, null, null, true, assetId));

        Assert.Equal([(assetId, "Mieszkanie na Woli")], offered.Select(asset => (asset.Id, asset.Label)));
        Assert.Equal(("Mieszkanie na Woli", "ul. Wolska 5, Warszawa 01-001", 48.5m), (property.Name, property.Address, property.AreaM2));
        // The asset's rental_property_id now holds the new property id. That removes the asset
        // from UnlinkedAssets and makes a second property from the same asset fail on 'asset_id'.
        Assert.Equal(property.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), app.Scalar($"SELECT rental_property_id FROM assets WHERE id = {assetId}"));
        Assert.Empty((await rentals.GetFormOptionsAsync()).UnlinkedAssets);
        Assert.Equal("asset_id", (await Assert.ThrowsAsync<RentalValidationException>(() => rentals.SavePropertyAsync(new RentalPropertyDraft(null, "", null, null, null, true, assetId)))).Field);
    }

    /// <summary>
    /// Shared fixture: a property with the given area (null for none), a PERSON tenant, and an
    /// ACTIVE contract from January with the given rent in PLN and payment day 10.
    /// </summary>
    private static async Task<RentalContractDetail> ContractAsync(IRentalService rentals, decimal rent, decimal? area)
    {
        var property = await rentals.SavePropertyAsync(new RentalPropertyDraft(null, "Kawalerka", "ul. Polna 1, Kraków", area, null, true, null));
        var tenant = await rentals.SaveTenantAsync(new RentalTenantDraft(null, "PERSON", "Jan Nowak", "jan@example.pl", null, null, null));
        return await rentals.SaveContractAsync(new RentalContractDraft(null, property.Id, tenant.Id, "U/1/2026", null, January, null, true, "ACTIVE", rent, "PLN", 10, null, false, ""));
    }

    /// <summary>
    /// Builds a contract cost starting in January, billed POSTPAID and enabled; rate, fee and
    /// initial meter reading vary by test.
    /// </summary>
    private static RentalContractCostDraft Cost(long typeId, string method, decimal? rate, decimal? fee, decimal? initial = null) =>
        new(null, typeId, method, rate, fee, January, null, "POSTPAID", true, initial, null);
}
