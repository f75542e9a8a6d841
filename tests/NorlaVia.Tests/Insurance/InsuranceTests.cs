/*
 * Tests the insurance service and the expiry reminder on a signed-in test app. Policies are saved
 * from a shared draft builder, linked to an asset and an expense, then listed with filters,
 * searched and read back in detail. The reminder tests save one policy with reminders off next to
 * the one under test. They take the pending reminder, mark it shown and expect none to remain.
 */
using NorlaVia.Application.Assets;
using NorlaVia.Application.Insurance;
using NorlaVia.Tests.Assets;
using NorlaVia.Tests.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Insurance;

/// <summary>Ubezpieczenia (InsurancesViewModel) i przypomnienie o końcu polisy po zalogowaniu.</summary>
public sealed class InsuranceTests
{
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// Builds a policy that started 365 days before its end, with a 850.50 premium. The insurer
    /// name is padded by spaces and the currency is lowercase, so the saved values show trimming
    /// and upper-casing.
    /// </summary>
    private static InsuranceDraft Policy(string name, string type, int endsInDays, long? assetId = null, string? policyNumber = "PL-1", bool reminder = true) =>
        new(null, name, type, " Ubezpieczyciel SA ", policyNumber!, Today.AddDays(endsInDays - 365), Today.AddDays(endsInDays), 850.50m, "pln", assetId, reminder, true, "");

    [Fact]
    public async Task Policies_are_listed_filtered_and_show_their_asset_and_premium_payments()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var insurances = app.Get<IInsuranceService>();
        var car = await app.Get<IAssetService>().SaveAsync(AssetsTestData.Asset("Auto", "VEHICLE", 40_000m, vehicleKind: "CAR"));
        var account = await app.AccountAsync("Konto osobiste", 5_000m);
        var oc = await insurances.SaveAsync(Policy("OC auta", "vehicle_oc", 10, car.Id));
        var home = await insurances.SaveAsync(Policy("Dom", "HOME", 60, policyNumber: " "));
        var life = await insurances.SaveAsync(Policy("Życie", "LIFE", 400));
        await app.ExpenseAsync(account, 850.50m, "Składka OC", insuranceId: oc.Id);
        // Życie is switched off here, yet the unfiltered list still includes it.
        await insurances.SetActiveAsync(life.Id, false);

        var all = await insurances.ListAsync();
        // Only OC auta, ending in 10 days, falls within 30; Dom at 60 does not.
        var expiring = await insurances.ListAsync(new InsuranceListFilters(ExpiringWithin30Days: true));
        var inactive = await insurances.ListAsync(new InsuranceListFilters(Status: "inactive"));
        // The lowercase search and type still match; all three insurers match the text, and the
        // type filter leaves Dom as the only hit.
        var search = await insurances.ListAsync(new InsuranceListFilters(Search: "ubezpieczyciel", InsuranceType: "home"));
        var detail = await insurances.GetAsync(oc.Id);
        var options = await insurances.GetFormOptionsAsync();

        // Lowercase vehicle_oc is saved as VEHICLE_OC, and Dom's blank policy number is saved as
        // null.
        Assert.Equal(("VEHICLE_OC", "Ubezpieczyciel SA", "PLN", "Auto", null), (oc.InsuranceType, oc.InsurerName, oc.Currency, oc.AssetName, home.PolicyNumber));
        Assert.Equal([("OC auta", "OC pojazdu", 10), ("Dom", "Mieszkanie / dom", 60), ("Życie", "Na życie", 400)],
            all.Select(i => (i.Name, i.TypeLabel, i.DaysUntilExpiry!.Value)));
        Assert.Equal(["OC auta"], expiring.Select(i => i.Name));
        Assert.Equal(["Życie"], inactive.Select(i => i.Name));
        Assert.Equal(["Dom"], search.Select(i => i.Name));
        // The 850.50 expense saved with insuranceId shows up among the OC policy's linked
        // transactions.
        Assert.Equal(("Składka OC", 850.50m, "Konto osobiste"), Assert.Single(detail!.LinkedTransactions) is var t ? (t.Description, t.Amount, t.AccountName) : default);
        Assert.Equal(("Auto", "PLN"), (Assert.Single(options.Assets).Name, options.DefaultCurrency));
    }

    /// <summary>
    /// Each row breaks one field and expects that field and its message. The broken values are an
    /// empty name, an unknown type, a five-letter currency and an asset id that does not exist.
    /// </summary>
    [Theory]
    [InlineData("", "HOME", "PLN", 0, "name", "Podaj nazwę / przedmiot ubezpieczenia.")]
    [InlineData("Dom", "CASCO", "PLN", 0, "insurance_type", "Nieprawidłowy typ ubezpieczenia.")]
    [InlineData("Dom", "HOME", "ZŁOTY", 0, "currency", "Waluta musi mieć 3 znaki (np. PLN).")]
    [InlineData("Dom", "HOME", "PLN", 77, "asset_id", "Nie znaleziono składnika majątku.")]
    public async Task Policy_drafts_are_checked_before_saving(string name, string type, string currency, long assetId, string field, string message)
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();

        var error = await Assert.ThrowsAsync<InsuranceValidationException>(() =>
            app.Get<IInsuranceService>().SaveAsync(Policy(name, type, 30, assetId) with { Currency = currency }));

        Assert.Equal((field, message), (error.Field, error.Message));
    }

    /// <summary>
    /// Policies ending in 0, 10 and 30 days hit the 7, 14 and 30 day thresholds, the smallest one
    /// not below the days left; 31 days gets no reminder.
    /// </summary>
    [Theory]
    [InlineData(0, 7, "Ubezpieczenie „Polisa” (polisa PL-1) wygasa dzisiaj")]
    [InlineData(10, 14, "Ubezpieczenie „Polisa” (polisa PL-1) wygasa za 10 dni")]
    [InlineData(30, 30, "Ubezpieczenie „Polisa” (polisa PL-1) wygasa za 30 dni")]
    [InlineData(31, null, null)]
    public async Task Expiry_reminder_uses_the_nearest_threshold_once_per_policy(int endsInDays, int? threshold, string? message)
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var insurances = app.Get<IInsuranceService>();
        // This policy ends in 3 days but has reminders off, so it never becomes the pending one.
        await insurances.SaveAsync(Policy("Bez przypomnienia", "OTHER", 3, reminder: false));
        await insurances.SaveAsync(Policy("Polisa", "HOME", endsInDays));
        var reminders = app.Get<IInsuranceExpiryReminderService>();

        var reminder = await reminders.GetPendingReminderAsync();
        if (reminder is not null)
        {
            await reminders.MarkReminderShownAsync(reminder);
        }

        Assert.Equal(threshold, reminder?.DaysBefore);
        // The search for " (" starts at index 30 to pass the policy-number parenthesis and cut at
        // the next one.
        Assert.Equal(message, reminder?.Message[..reminder.Message.IndexOf(" (", 30, StringComparison.Ordinal)]);
        // After MarkReminderShownAsync the same policy and threshold produce no second reminder.
        Assert.Null(await reminders.GetPendingReminderAsync());
    }
}
