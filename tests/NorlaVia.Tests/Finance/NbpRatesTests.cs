/*
 * Runs the NBP rates service against the stub server. It refreshes tables A and B into the cache,
 * fetches daily history per currency and converts an amount. It also sums foreign-currency
 * expenses in PLN at each transaction's daily rate.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

/// <summary>Kursy NBP z zaślepki API (stubs/data/nbp-rates.json) przez klienta HTTP "nbp".</summary>
public sealed class NbpRatesTests
{
    [Fact]
    public async Task Tables_A_and_B_refresh_the_cache_and_the_daily_history_is_fetched_per_currency()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(Settings(stubs));
        var nbp = app.Get<INbpRatesService>();

        var refreshed = await nbp.RefreshAsync();
        // Called right after a refresh, the cache is not stale within 3600, so Refreshed stays
        // false.
        var cached = await nbp.RefreshIfStaleAsync(3600);
        var rates = (await nbp.GetAllAsync()).ToDictionary(rate => rate.Code);
        // XYZ has no rates and is left out of the result instead of failing the call.
        var daily = await nbp.GetDailyRatesAsync(["USD", "UAH", "XYZ"], new(2026, 3, 2), new(2026, 3, 6));
        var converted = await nbp.ConvertAmountAsync(100m, "USD", "PLN", new DateOnly(2026, 3, 4));

        Assert.Equal((true, 5, false), (refreshed.Refreshed, refreshed.Count, cached.Refreshed));
        Assert.Equal(["CHF", "EUR", "PLN", "UAH", "USD"], rates.Keys.Order());
        Assert.Equal(("A", 3.64m, "B"), (rates["USD"].TableType, rates["USD"].Mid, rates["UAH"].TableType));
        // The dictionary lists CHF, EUR, PLN and USD but not UAH from table B.
        Assert.Equal(["CHF", "EUR", "PLN", "USD"], (await nbp.GetDictionaryAsync()).Select(rate => rate.Code));
        Assert.Equal(3.95m, daily.Single(point => point is { Code: "USD", RateDate.Day: 4 }).Mid);
        Assert.Equal(0.0860m, daily.Single(point => point is { Code: "UAH", RateDate.Day: 4 }).Mid);
        Assert.DoesNotContain(daily, point => point.Code == "XYZ");
        Assert.Equal(new ConvertedAmount(395m, "2026-03-04"), converted);
    }

    [Fact]
    public async Task Foreign_currency_spending_is_summed_at_the_rate_of_its_day()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(Settings(stubs));
        await app.SignInAsync();
        var euro = await app.AccountAsync("Konto EUR", 1000m, "EUR");
        var travel = await app.CategoryAsync(CategoryKinds.Expense, "Podróże");
        await app.TransactionAsync("EXPENSE", 100m, new(2026, 3, 16), euro, travel, "EUR");
        await app.TransactionAsync("EXPENSE", 10m, new(2026, 6, 2), euro, travel, "EUR");

        var march = await app.Get<IFinanceSummaryService>().GetReportAsync("month", 2026, 3);
        var year = await app.Get<IFinanceSummaryService>().GetReportAsync("year", 2026, 3);

        // 100 EUR on 16 March at 4.28 gives 428 PLN; the year total adds 10 EUR on 2 June at 4.24,
        // that is 42.40.
        Assert.Equal(("PLN", 428m, false), (march.Currency, march.Totals.Expense, march.FxApproximate));
        Assert.Equal(428m + 42.40m, year.Totals.Expense);
    }

    /// <summary>
    /// Points the base address setting at the stub host so the service's requests reach it.
    /// </summary>
    private static Dictionary<string, string?> Settings(NorlaVia.Stubs.StubHost stubs) =>
        new() { ["Nbp:BaseUrl"] = stubs.HttpBaseAddress.ToString() };
}
