/*
 * Checks the monthly status report over October and November 2026 with one bank account, one
 * savings account, a November income and a loan with no payments. Each point splits funds,
 * savings, portfolio and loans, with deltas against the previous month.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class MonthlyStatusTests
{
    [Fact]
    public async Task Month_by_month_status_splits_funds_savings_and_loans_with_deltas()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 1000m);
        await app.AccountAsync("Oszczędności", 5000m, type: "SAVINGS");
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        await app.TransactionAsync("INCOME", 500m, new(2026, 11, 10), bank, salary);
        await app.Get<ILoanService>().SaveAsync(new LoanDraft(null, "UM/1", LoanTypes.Cash, "Gotówkowy", "Bank", 12000m, 12, "EQUAL",
            new(2026, 10, 15), null, new(2026, 9, 1), 0, true, "", null, bank, null, null, null, null));

        var report = await app.Get<IMonthlyStatusService>().GetReportAsync(new MonthlyStatusQuery(2026, 10, 2026, 11));

        Assert.Equal(["2026-10", "2026-11"], report.Points.Select(point => point.YearMonth));
        var (october, november) = (report.Points[0], report.Points[1]);
        // October holds only opening balances: 1000 funds plus 5000 savings is 6000. November adds
        // the 500 income to funds, giving 1500 and 6500.
        Assert.Equal((1000m, 5000m, 0m, 6000m), (october.Funds, october.Savings, october.Portfolio, october.Total));
        Assert.Equal((1500m, 5000m, 6500m), (november.Funds, november.Savings, november.Total));
        Assert.Equal(500m, november.FundsDelta.Absolute);
        // No loan payments are recorded, so the 12000 granted stays as loans in both months.
        Assert.Equal((12000m, 12000m), (october.Loans, november.Loans));
        Assert.Equal("Konto oszczędnościowe", Assert.Single(november.SavingsItems).TypeLabel);
        Assert.Same(november, report.Latest);
    }
}
