/*
 * Covers the financial account and card services. The tests check balances after a transaction,
 * card saving and toggling, the refusal to delete an account with transactions, card field
 * validation, and that a new default account takes the flag from the previous one.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class AccountsTests
{
    [Fact]
    public async Task Accounts_and_cards_are_kept_with_balances_and_an_account_in_use_is_not_deleted()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var accounts = app.Get<IFinancialAccountService>();
        var cards = app.Get<IAccountCardService>();
        var bank = await app.AccountAsync("Konto osobiste", 1500m);
        var spare = await app.AccountAsync("Konto zapasowe", 0m);
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        await app.TransactionAsync("INCOME", 500m, new(2026, 11, 10), bank, salary);

        // The card type is passed in lowercase and saved as active; the toggle then switches it
        // off.
        var card = await cards.SaveAsync(new AccountCardDraft(null, bank, "1234 **** 5678", "credit", "08/29", true, "Karta główna"));
        await cards.ToggleActiveAsync(bank, card.Id);
        var listed = await accounts.ListAsync();
        // The bank account has a transaction and cannot be deleted, while the unused spare account
        // can.
        var inUse = await Assert.ThrowsAsync<FinanceValidationException>(() => accounts.DeleteAsync(bank));
        await accounts.DeleteAsync(spare);

        // The balance is the 1,500 opening plus the 500 income, which is 2,000. The
        // organisation-currency balance is the same, since the account and the organisation both
        // use PLN.
        Assert.Equal((2000m, 2000m, "PLN"), listed.Where(item => item.Id == bank).Select(item => (item.Balance, item.BalanceOrg, item.OrgCurrency)).Single());
        Assert.Equal(("CREDIT", false), (await cards.ListAsync(bank)).Select(item => (item.CardType, item.IsActive)).Single());
        Assert.Equal("Konto jest używane w transakcjach.", inUse.Message);
        Assert.Equal([bank], (await accounts.ListAsync()).Select(item => item.Id));
    }

    /// <summary>
    /// The rows reject an empty card number, a month written without a leading zero, and month 13.
    /// </summary>
    [Theory]
    [InlineData("", "08/29", "card_number")]
    [InlineData("1111", "8/29", "valid_thru")]
    [InlineData("1111", "13/29", "valid_thru")]
    public async Task Card_fields_are_validated(string number, string validThru, string field)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Konto", 0m);

        var error = await Assert.ThrowsAsync<FinanceValidationException>(
            () => app.Get<IAccountCardService>().SaveAsync(new AccountCardDraft(null, bank, number, "DEBIT", validThru, true, "")));

        Assert.Equal(field, error.Field);
    }

    [Fact]
    public async Task Only_one_account_stays_default()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var accounts = app.Get<IFinancialAccountService>();
        // Both drafts use identical flags and a lowercase currency code.
        FinancialAccountDraft Draft(string name) => new(null, name, "BANK", "pln", null, null, false, false, 0m, 0m, true, true, true, null);

        var first = await accounts.SaveAsync(Draft("Pierwsze"));
        var second = await accounts.SaveAsync(Draft("Drugie"));

        // Only the later save keeps the default flag, and it is listed first. The currency comes
        // back uppercased.
        Assert.Equal([(second.Id, true), (first.Id, false)], (await accounts.ListAsync()).Select(item => (item.Id, item.IsDefault)));
        Assert.Equal("PLN", second.Currency);
    }
}
