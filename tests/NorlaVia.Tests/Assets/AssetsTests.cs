/*
 * Drives IAssetService through a signed-in TestApp. One end-to-end test builds two accounts, a
 * mortgage, three assets, two investment portfolios, a repair expense and a completed planner task
 * inserted with SQL. It then checks how saving normalises drafts, how the overview nets loans and
 * computes shares, what the detail and form options show, and when deletion is refused. A theory
 * checks which field each invalid draft is rejected on.
 */
using NorlaVia.Application.Assets;
using NorlaVia.Application.Invest;
using NorlaVia.Tests.Invest;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Assets;

/// <summary>Rejestr majątku (AssetsViewModel): składniki, kredyty, konta gotówkowe, transakcje i sprawy Planera.</summary>
public sealed class AssetsTests
{
    [Fact]
    public async Task Wealth_register_nets_loans_sums_linked_accounts_and_adds_retirement_portfolios()
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();
        var assets = app.Get<IAssetService>();
        var checking = await app.AccountAsync("Konto osobiste", 5_000m);
        var savings = await app.AccountAsync("Oszczędności", 2_500m);
        var mortgage = await app.MortgageAsync(300_000m);
        // The padded name and lowercase type are expected back trimmed and uppercased.
        var flat = await assets.SaveAsync(AssetsTestData.Asset(" Mieszkanie ", "real_estate", 500_000m, mortgage));
        var car = await assets.SaveAsync(AssetsTestData.Asset("Auto", "VEHICLE", 40_000m, vehicleKind: "car"));
        // The cash asset is given a loan, a value of 999 and a duplicated savings id. The
        // assertions show that the loan and value are dropped and the account list is stored once
        // each, as checking then savings.
        var cash = await assets.SaveAsync(AssetsTestData.Asset("Gotówka w bankach", "CASH", 999m, mortgage, null, savings, checking, savings));
        var invest = app.Get<IInvestService>();
        var ppk = await invest.PortfolioAsync("PPK", "PPK", 1_000m);
        await invest.SaveValuationAsync(new InvestValuationDraft(null, ppk.Id, "2026-06", 1_500m, null));
        // The broker portfolio does not appear in the overview; only PPK is listed as a portfolio.
        await invest.PortfolioAsync("Broker", "BROKER", 10_000m);
        var repair = await app.ExpenseAsync(checking, 1_200m, "Przegląd", car.Id);
        // The task row is inserted directly as already completed and linked to the car, so it
        // shows up under the car's completed tasks.
        app.Scalar($"""
            INSERT INTO planner_tasks (account_id, user_id, title, asset_id, priority, due_date, completed_at, recurrence_kind, recurrence_interval, reminder_enabled, created_at, updated_at)
            VALUES ({app.Bootstrap.OrganizationAccountId}, {app.Bootstrap.UserId}, 'Wymiana opon', {car.Id}, 'HIGH', '2026-10-15', '2026-10-14 10:00:00', 'NONE', 1, 0, '2026-10-01', '2026-10-14')
            """);

        var overview = await assets.GetOverviewAsync();
        var carDetail = await assets.GetAsync(car.Id);
        var options = await assets.GetFormOptionsAsync();
        // The car has a linked transaction, so deleting it is refused, while the cash asset has
        // none and is deleted.
        var inUse = await Assert.ThrowsAsync<AssetValidationException>(() => assets.DeleteAsync(car.Id));
        await assets.DeleteAsync(cash.Id);

        Assert.Equal(("Mieszkanie", "REAL_ESTATE", null, "Kraków"), (flat.Name, flat.AssetType, flat.RegistrationNumber, flat.City));
        Assert.Equal(("CAR", null, "KR 12345"), (car.VehicleKind, car.Address, car.RegistrationNumber));
        Assert.Equal([checking, savings], cash.PfAccountIds);
        Assert.Equal((null, null), (cash.LoanId, cash.EstimatedValue));
        // The flat nets to 500,000 − 300,000 = 200,000. The cash value is the sum of its accounts:
        // 5,000 − 1,200 repair + 2,500 = 6,300.
        Assert.Equal(
            [("asset", "Mieszkanie", 500_000m, 200_000m, (decimal?)300_000m), ("asset", "Auto", 40_000m, 40_000m, null),
             ("asset", "Gotówka w bankach", 6_300m, 6_300m, null), ("portfolio", "PPK", 1_500m, 1_500m, null)],
            overview.Items.Select(i => (i.Kind, i.Name, i.EstimatedValue, i.NetValue, i.LoanOutstanding)));
        // The estimated total is 500,000 + 40,000 + 6,300 + 1,500 = 547,800, and the net total is
        // 247,800. The liability share is 300,000 / 547,800 ≈ 54.76%.
        Assert.Equal((4, 547_800m, 247_800m, 300_000m, (decimal?)54.76m), (overview.Summary.Count, overview.Summary.TotalEstimated,
            overview.Summary.TotalNet, overview.Summary.TotalLiabilities, overview.Summary.LiabilitySharePercent));
        // Structure shares are taken from the net total and rounded to one decimal: 200,000 /
        // 247,800 ≈ 80.7. The portfolio falls under INVESTMENTS.
        Assert.Equal([("REAL_ESTATE", 200_000m, 80.7m), ("VEHICLE", 40_000m, 16.1m), ("CASH", 6_300m, 2.5m), ("INVESTMENTS", 1_500m, 0.6m)],
            overview.Summary.Structure.Select(s => (s.Key, s.Value, s.SharePercent)));
        Assert.Equal((repair.Id, "Przegląd", "Konto osobiste"), Assert.Single(carDetail!.LinkedTransactions) is var t ? (t.Id, t.Description, t.AccountName) : default);
        // Priority HIGH comes back with its display label.
        Assert.Equal(("Wymiana opon", "Wysoki"), Assert.Single(carDetail.CompletedTasks) is var task ? (task.Title, task.PriorityLabel) : default);
        // A loan's label is its name followed by the lender in parentheses.
        Assert.Equal((mortgage, "Kredyt hipoteczny (Bank Testowy)"), Assert.Single(options.Loans) is var loan ? (loan.Id, loan.Label) : default);
        Assert.Equal(["Konto osobiste", "Oszczędności"], options.PfAccounts.Select(a => a.Name));
        Assert.Equal("Składnik majątku nie może być usunięty, ponieważ ma powiązane transakcje.", inUse.Message);
        // After the delete, only the flat and the car remain as assets.
        Assert.Equal(["Mieszkanie", "Auto"], (await assets.GetOverviewAsync()).Items.Where(i => i.Kind == "asset").Select(i => i.Name));
    }

    /// <summary>
    /// The rows cover an empty name, an unknown asset type, an unknown vehicle kind on a vehicle,
    /// and a loan id that is not in the current account. Each expects its own field and message.
    /// </summary>
    [Theory]
    [InlineData("", "REAL_ESTATE", null, 0, "name", "Nazwa jest wymagana.")]
    [InlineData("Jacht", "BOAT", null, 0, "asset_type", "Nieprawidłowy typ składnika.")]
    [InlineData("Jacht", "VEHICLE", "PLANE", 0, "vehicle_kind", "Rodzaj pojazdu jest wymagany.")]
    [InlineData("Dom", "REAL_ESTATE", null, 999, "loan_id", "Wybrany kredyt nie należy do bieżącego konta.")]
    public async Task Asset_drafts_are_checked_before_saving(string name, string type, string? vehicleKind, long loanId, string field, string message)
    {
        await using var app = await TestApp.CreateAsync(InvestTestData.Settings());
        await app.SignInAsync();

        var error = await Assert.ThrowsAsync<AssetValidationException>(() =>
            app.Get<IAssetService>().SaveAsync(AssetsTestData.Asset(name, type, 1m, loanId, vehicleKind)));

        Assert.Equal((field, message), (error.Field, error.Message));
    }
}
