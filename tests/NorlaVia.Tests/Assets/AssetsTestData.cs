/*
 * Extension helpers on TestApp for the asset tests. They save a bank account, a mortgage or an
 * expense through the real services and return the new ids. They also build an asset draft that
 * callers adjust by name, type, value, loan, vehicle kind and linked accounts.
 */
using NorlaVia.Application.Assets;
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Assets;

/// <summary>Dane testów majątku i ubezpieczeń: konta, kredyt, składniki i transakcje powiązane.</summary>
internal static class AssetsTestData
{
    /// <summary>
    /// Saves a PLN bank account with the given opening balance and returns its int id.
    /// </summary>
    public static async Task<int> AccountAsync(this TestApp app, string name, decimal openingBalance) =>
        (await app.Get<IFinancialAccountService>().SaveAsync(new FinancialAccountDraft(
            null, name, FinancialAccountTypes.Bank, "PLN", null, null, false, false, openingBalance, 0m, true, true, false, null))).Id;

    /// <summary>
    /// The mortgage runs 360 months with EQUAL instalments, and its long id is what asset drafts
    /// take as loanId.
    /// </summary>
    public static async Task<long> MortgageAsync(this TestApp app, decimal amount) =>
        (await app.Get<ILoanService>().SaveAsync(new LoanDraft(
            null, "HIP/2024/001", LoanTypes.Mortgage, "Kredyt hipoteczny", "Bank Testowy", amount, 360, "EQUAL",
            new DateOnly(2024, 2, 10), null, new DateOnly(2024, 1, 15), 0, true, "", null, null, null, null, null, null))).Id;

    /// <summary>
    /// Every draft carries the same property and vehicle details whatever its type. The params
    /// accounts go last, as the linked cash-account ids.
    /// </summary>
    public static AssetDraft Asset(string name, string type, decimal? value, long? loanId = null, string? vehicleKind = null, params int[] accounts) =>
        new(null, name, type, vehicleKind, null, "PLN", value, null, null, null, loanId, true, 0,
            "ul. Polna 1", "Kraków", "30-001", "KR1P/00012345/6", 54.5m, 3, "2", true, "KR 12345", "AB1234567", accounts);

    public static async Task<TransactionListItem> ExpenseAsync(this TestApp app, int accountId, decimal amount, string description, long? assetId = null, long? insuranceId = null)
    {
        // Each call first saves a new expense category named after the description, so every
        // expense gets its own category.
        var category = await app.Get<ICategoryService>().SaveAsync(new CategoryDraft(null, null, null, "EXPENSE", description, true, false));
        // Named arguments attach the expense to an asset or an insurance; both stay null when
        // omitted.
        return await app.Get<ITransactionService>().SaveAsync(new TransactionDraft(
            null, "EXPENSE", amount, new DateOnly(2026, 5, 4), accountId, category.Id, "PLN", "Warsztat", description, null,
            null, null, null, null, null, true, AssetId: assetId, InsuranceId: insuranceId));
    }
}
