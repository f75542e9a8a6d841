/*
 * Builds a dashboard snapshot after setting up cash, a broker portfolio and two assets. It checks
 * the finance stats, net worth, six-month history and change breakdown, plus the backup reminder.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Assets;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Home;
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Assets;
using NorlaVia.Tests.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Home;

/// <summary>Pulpit (DashboardViewModel): wartość netto z finansów, inwestycji i majątku oraz przypomnienie o kopii.</summary>
public sealed class DashboardTests
{
    [Fact]
    public async Task Dashboard_adds_cash_investments_and_assets_into_net_worth_and_its_six_month_history()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var today = DateOnly.FromDateTime(DateTime.Now);
        var account = await app.AccountAsync("Konto osobiste", 5_000m);
        var rent = await app.Get<ICategoryService>().SaveAsync(new CategoryDraft(null, null, null, "EXPENSE", "Czynsz", true, true));
        await app.Get<ITransactionService>().SaveAsync(new TransactionDraft(
            null, "EXPENSE", 1_000m, today, account, rent.Id, "PLN", "Spółdzielnia", "Czynsz", null, null, null, null, null, null, true));
        await app.Get<IInvestService>().PortfolioAsync("Broker", "BROKER", 10_000m);
        var assets = app.Get<IAssetService>();
        await assets.SaveAsync(AssetsTestData.Asset("Mieszkanie", "REAL_ESTATE", 500_000m) with { PurchaseDate = today.AddMonths(-2) });
        await assets.SaveAsync(AssetsTestData.Asset("Auto", "VEHICLE", 40_000m, vehicleKind: "CAR"));

        var snapshot = await app.Get<IDashboardService>().BuildAsync();
        var backup = await app.Get<IBackupReminderService>().GetStatusAsync();
        var overview = snapshot.Overview;

        Assert.Equal((true, true, true, "PLN"), (snapshot.HasFinance, snapshot.HasInvest, snapshot.HasAssets, snapshot.Currency));
        Assert.Equal(new DashboardFinanceStats(4_000m, 0m, 1_000m, -1_000m, 1_000m), snapshot.Finance);
        // Net worth is the 4000 cash left after the 1000 rent, plus 10000 invested, the 500000
        // flat and the 40000 car: 554000.
        Assert.Equal(4_000m + 10_000m + 500_000m + 40_000m, overview.NetWorth);
        // Mieszkanie kupione dwa miesiące temu wchodzi do historii od miesiąca zakupu; bieżący miesiąc to wartość dzisiejsza.
        Assert.Equal([55_000m, 55_000m, 55_000m, 555_000m, 555_000m, 554_000m], overview.History.Values);
        // Labels end with the current month, so the values run oldest first; the first three
        // months are 5000 + 10000 + 40000 = 55000.
        Assert.Equal(today.ToString("yyyy-MM"), overview.History.Labels[^1]);
        // Each breakdown row pairs a start and an end value; cash falls by the rent, and real
        // estate starts at 0 because the flat was bought inside the six months.
        Assert.Equal([("cash", 5_000m, 4_000m), ("investments", 10_000m, 10_000m), ("real_estate", 0m, 500_000m), ("other", 40_000m, 40_000m)],
            overview.ChangeBreakdown.Select(c => (c.Key, c.Start, c.End)));
        // Nothing in this test records a backup, and the reminder is expected to show.
        Assert.True(backup.ShouldShowReminder);
    }
}
