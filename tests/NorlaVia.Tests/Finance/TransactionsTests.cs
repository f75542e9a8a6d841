/*
 * Covers the transaction service on a signed-in test app: adding, filtering, editing and deleting
 * entries, and transfers between accounts including a currency conversion. It also checks
 * validation errors that name the field to fix, and duplicate detection. Each test seeds its own
 * accounts and categories through FinanceData and reads results back through list filters and
 * account balances.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class TransactionsTests
{
    [Fact]
    public async Task Transactions_are_added_filtered_edited_and_deleted()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto osobiste", 1000m);
        var food = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        var service = app.Get<ITransactionService>();

        var lunch = await app.TransactionAsync("EXPENSE", 45.50m, new(2026, 11, 5), bank, food, payee: "Bar");
        await app.TransactionAsync("INCOME", 5000m, new(2026, 11, 10), bank, salary);
        var october = await app.TransactionAsync("EXPENSE", 20m, new(2026, 10, 31), bank, food);

        // The month filter leaves out the 31 October expense, so November has the lunch and the
        // salary: 5000 income and 45.50 expense in one PLN total.
        var november = await service.ListAsync(new TransactionListFilters(Year: 2026, Month: 11));
        var totals = Assert.Single(november.Summary.ByCurrency);
        Assert.Equal((2, "PLN", 5000m, 45.50m), (november.TotalCount, totals.Currency, totals.TotalIncome, totals.TotalExpense));
        var food2026 = await service.ListAsync(new TransactionListFilters(DateFrom: new(2026, 10, 1), DateTo: new(2026, 11, 30), CategoryId: food));
        // The date range spans both months and the category filter drops the salary; the 5
        // November lunch comes before the 31 October entry, newest first.
        Assert.Equal([lunch.Id, october.Id], food2026.Items.Select(item => item.Id));

        // Passing the existing id edits the lunch in place: the id stays and the category and
        // account names are joined back in.
        var edited = await app.TransactionAsync("EXPENSE", 50m, new(2026, 11, 6), bank, food, payee: "Bar", id: lunch.Id);
        Assert.Equal((lunch.Id, 50m, "Jedzenie", "Konto osobiste"), (edited.Id, edited.Amount, edited.CategoryName, edited.AccountName));

        await service.DeleteAsync(lunch.Id);
        Assert.Null(await service.GetAsync(lunch.Id));
        Assert.Equal(1, (await service.ListAsync(new TransactionListFilters(Year: 2026, Month: 11))).TotalCount);
    }

    [Fact]
    public async Task Transfers_move_money_both_ways_and_a_currency_transfer_converts_at_the_rate()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 1000m);
        var savings = await app.AccountAsync("Oszczędności", 0m, type: "SAVINGS");
        var euro = await app.AccountAsync("Konto EUR", 0m, "EUR");

        await app.TransactionAsync("TRANSFER", 300m, new(2026, 11, 2), bank, null, toAccountId: savings);
        // 430 PLN at 4.30 gives 100 EUR on the destination; the third transfer crosses currencies
        // without a rate and is refused on fx_rate.
        var fx = await app.TransactionAsync("TRANSFER", 430m, new(2026, 11, 3), bank, null, toAccountId: euro, fxRate: 4.30m);
        var missingRate = await Assert.ThrowsAsync<TransactionValidationException>(
            () => app.TransactionAsync("TRANSFER", 10m, new(2026, 11, 4), bank, null, toAccountId: euro));

        Assert.Equal((100m, "EUR", "Konto EUR"), (fx.DestinationAmount, fx.DestinationCurrency, fx.DestinationAccountName));
        Assert.Equal("fx_rate", missingRate.Field);
        var balances = app.Get<IAccountBalanceService>();
        // Bank: 1000 − 300 − 430 = 270, which also shows the refused transfer took nothing;
        // savings holds 300 and the EUR account 100.
        Assert.Equal([270m, 300m, 100m], [await balances.GetBalanceAsync(bank), await balances.GetBalanceAsync(savings), await balances.GetBalanceAsync(euro)]);
        // Filtering by the savings account finds the transfer that lands in it.
        var savingsHistory = await app.Get<ITransactionService>().ListAsync(new TransactionListFilters(Year: 2026, Month: 11, FinancialAccountId: savings));
        Assert.Equal("Oszczędności", Assert.Single(savingsHistory.Items).DestinationAccountName);
    }

    /// <summary>
    /// Each case breaks one rule: an income category on an expense, 150 spent from an account
    /// opened with 100, an income without a category, a transfer without a destination, and an
    /// unsupported type.
    /// </summary>
    [Theory]
    [InlineData("EXPENSE", 10, CategoryKinds.Income, "category_id")]
    [InlineData("EXPENSE", 150, CategoryKinds.Expense, "amount")]
    [InlineData("INCOME", 10, null, "category_id")]
    [InlineData("TRANSFER", 10, null, "pf_to_account_id")]
    [InlineData("LOAN", 10, CategoryKinds.Expense, "type")]
    public async Task Invalid_transactions_are_refused_with_the_field_to_fix(string type, int amount, string? categoryKind, string field)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 100m);
        int? category = categoryKind is null ? null : await app.CategoryAsync(categoryKind, "Kategoria");

        var error = await Assert.ThrowsAsync<TransactionValidationException>(
            () => app.TransactionAsync(type, amount, new(2026, 11, 2), bank, category));

        Assert.Equal(field, error.Field);
    }

    [Fact]
    public async Task A_repeated_transaction_needs_confirmation_and_is_listed_among_potential_duplicates()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 1000m);
        var shop = await app.CategoryAsync(CategoryKinds.Expense, "Zakupy");

        var first = await app.TransactionAsync("EXPENSE", 80m, new(2026, 11, 3), bank, shop, payee: "Sklep");
        // The same account, category, payee and amount one day later is treated as a repeat of the
        // first and refused with its id.
        var duplicate = await Assert.ThrowsAsync<DuplicateTransactionException>(
            () => app.TransactionAsync("EXPENSE", 80m, new(2026, 11, 4), bank, shop, payee: "Sklep"));
        var confirmed = await app.TransactionAsync("EXPENSE", 80m, new(2026, 11, 3), bank, shop, payee: "Sklep", confirmDuplicate: true);
        // Seventeen days later the same expense is saved without a prompt and is not among the
        // suspects.
        await app.TransactionAsync("EXPENSE", 80m, new(2026, 11, 20), bank, shop, payee: "Sklep");

        Assert.Equal(first.Id, duplicate.DuplicateId);
        var suspects = await app.Get<ITransactionService>().ListAsync(new TransactionListFilters(Year: 2026, Month: 11, PotentialDuplicates: true));
        // Sorting ids descending makes the check independent of list order; only the first and the
        // confirmed copy are flagged.
        Assert.Equal([confirmed.Id, first.Id], suspects.Items.Select(item => item.Id).Order().Reverse());
    }
}
