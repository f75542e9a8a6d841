/*
 * Checks the finance analysis and currency conversion services. The first test signs in, seeds one
 * account, two categories and three transactions dated two days back, and saves alert thresholds.
 * It then reads back a simplified review and a what-if projection. The second test builds an
 * FxRateBook directly from a daily rate history and a current table. It converts 100 units between
 * pairs and checks the rounded amount and whether the fallback table was used.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class FinanceAnalysisTests
{
    [Fact]
    public async Task Review_covers_the_last_30_days_and_alerts_follow_the_saved_thresholds()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // Two days back keeps every transaction inside the 30-day window whatever day the suite
        // runs, since Today reads the local clock.
        var day = FinanceData.Today.AddDays(-2);
        var bank = await app.AccountAsync("Konto", 1000m);
        var furniture = await app.CategoryAsync(CategoryKinds.Expense, "Meble");
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        await app.TransactionAsync("INCOME", 3000m, day, bank, salary);
        await app.TransactionAsync("EXPENSE", 1200m, day, bank, furniture, payee: "Sklep meblowy");
        await app.TransactionAsync("EXPENSE", 100m, day, bank, furniture);
        var alerts = app.Get<IFinanceAlertService>();
        await alerts.SaveSettingsAsync(new FinanceAlertSettingsDto(5000m, 1000m, null));
        var analysis = app.Get<IFinanceAnalysisService>();

        var review = await analysis.SimplifiedReviewAsync(day.Year, day.Month);
        var whatIf = await analysis.WhatIfAsync(0m, 0m, 500m, 0m);

        Assert.Equal(new FinanceAlertSettingsDto(5000m, 1000m, null), await alerts.GetSettingsAsync());
        // Balance is the opening 1000 plus 3000 income minus the 1200 and 100 expenses, giving
        // 2700; the 30-day sums are 3000 in and 1300 out.
        Assert.Equal((2700m, 3000m, 1300m), (review.Situation.BalanceNow, review.Situation.Days30Income, review.Situation.Days30Expense));
        Assert.Equal(new AnalysisCategoryTotal("Meble", 1300m), Assert.Single(review.ExpenseCategories));
        Assert.Equal(6, review.Trends.Count);
        // 2700 sits under the saved 5000, and only the 1200 expense exceeds 1000, which matches
        // the low-balance alert and the large-expense alert naming that payee.
        Assert.Contains(review.Alerts, alert => alert is { Title: "Niskie saldo", Severity: "danger" });
        Assert.Contains(review.Alerts, alert => alert.Title == "Nietypowo duży wydatek" && alert.Message.Contains("Sklep meblowy"));
        Assert.Equal((2700m, 1), (whatIf.BalanceNow, whatIf.HorizonMonths));
    }

    [Theory]
    [InlineData("USD", "PLN", "2026-03-04", 395, false)]
    [InlineData("USD", "EUR", "2026-03-04", 92.29, false)]
    [InlineData("USD", "PLN", "2026-04-20", 364, true)]
    [InlineData("GBP", "PLN", "2026-03-04", 100, true)]
    public void Amounts_convert_at_the_last_nbp_rate_of_the_day_or_fall_back_to_the_current_table(
        string from, string to, string date, decimal expected, bool fallback)
    {
        // Daily history holds USD 3.95 and EUR 4.28 on 2 March, and the current table holds USD at
        // 3.64. So 100 USD gives 395 PLN, and 100 × 3.95 / 4.28 = 92.29 EUR. On 20 April it falls
        // back to the table and gives 364 PLN, while GBP, found nowhere, stays 100 with the
        // fallback flag set.
        var book = new FxRateBook(
            [new("USD", new(2026, 3, 2), 3.95m), new("EUR", new(2026, 3, 2), 4.28m)],
            [new("USD", "dolar amerykański", 1, 3.64m, "A", "1/A", "2026-12-01", "", true)]);

        var converted = book.Convert(100m, from, to, DateOnly.Parse(date, System.Globalization.CultureInfo.InvariantCulture));

        Assert.Equal(expected, Math.Round(converted, 2));
        Assert.Equal(fallback, book.UsedFallbackRate);
    }
}
