/*
 * Seeds a bank account, a credit card, three expenses and two loans, one active and one not. It
 * then checks the accounts status snapshot and a one-month history of the bank account.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class AccountsStatusTests
{
    [Fact]
    public async Task Status_sums_accounts_cards_and_active_loans_and_shows_an_account_history()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 2000m);
        var card = await app.AccountAsync("Karta kredytowa", 3000m, type: "CARD", creditLimit: 3000m);
        var food = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        await app.TransactionAsync("EXPENSE", 150m, new(2026, 11, 4), bank, food, payee: "Sklep");
        await app.TransactionAsync("EXPENSE", 500m, new(2026, 11, 6), card, food);
        await app.TransactionAsync("EXPENSE", 40m, new(2026, 10, 6), bank, food);
        var loans = app.Get<ILoanService>();
        await loans.SaveAsync(new LoanDraft(null, "UM/1", LoanTypes.Mortgage, "Hipoteka", "Bank", 250000m, 300, "EQUAL",
            null, null, null, 0, true, "", null, bank, null, null, null, null));
        // This loan is saved as inactive, and the assertions show it is left out of the loan total
        // and the loan list.
        await loans.SaveAsync(new LoanDraft(null, "UM/2", LoanTypes.Cash, "Spłacony", "Bank", 1000m, 10, "EQUAL",
            null, null, null, 0, false, "", null, bank, null, null, null, null));
        var status = app.Get<IAccountsStatusService>();

        var snapshot = await status.GetSnapshotAsync();
        // The range arguments come after the account as end then start. Only the 150 expense falls
        // inside; the 40 one is in the previous month.
        var history = await status.GetHistoryAsync(bank, new(2026, 11, 30), new(2026, 11, 1));

        // The account total is 2,000 − 150 − 40 = 1,810, and the card is not part of it. Card
        // availability is 3,000 less the 500 spent, which is 2,500. The loan total holds only the
        // active 250,000.
        Assert.Equal(("PLN", 1810m, 2500m, 250000m), (snapshot.OrgCurrency, snapshot.PfTotalOrg, snapshot.CardAvailableTotalOrg, snapshot.LoansTotal));
        Assert.Equal((3000m, 2500m), snapshot.CardAccounts.Select(row => (row.CreditLimit, row.Available)).Single());
        Assert.Equal("Hipoteka", Assert.Single(snapshot.Loans).Name);
        Assert.Equal((new DateOnly(2026, 11, 1), "Sklep", 150m), (history.DateFrom, Assert.Single(history.Items).Payee, history.Items[0].Amount));
    }
}
