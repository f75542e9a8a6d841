/*
 * Extension helpers that seed test data through the same application services the program uses,
 * each returning the new record's id or list item so tests can chain them.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

/// <summary>Dane finansowe zakładane przez usługi programu (jak z widoków kont, kategorii i transakcji).</summary>
internal static class FinanceData
{
    /// <summary>
    /// Saves an account (BANK and PLN unless given) with the given opening balance and returns only
    /// its id.
    /// </summary>
    public static async Task<int> AccountAsync(this TestApp app, string name, decimal opening, string currency = "PLN", string type = "BANK", decimal creditLimit = 0m) =>
        (await app.Get<IFinancialAccountService>().SaveAsync(
            new FinancialAccountDraft(null, name, type, currency, null, null, false, false, opening, creditLimit, true, true, false, null))).Id;

    /// <summary>Podkategoria (transakcje i budżety używają podkategorii) pod kategorią główną o tej samej nazwie rodzaju.</summary>
    public static async Task<int> CategoryAsync(this TestApp app, string kind, string name)
    {
        var categories = app.Get<ICategoryService>();
        // Looks up the root for the kind by name and creates it only when missing, so repeated
        // calls in one test share a single root and each call adds a subcategory under it.
        var rootName = kind == CategoryKinds.Income ? "Przychody" : "Wydatki";
        var root = (await categories.ListAsync(kind)).FirstOrDefault(item => item.ParentId is null && item.Name == rootName)
            ?? await categories.SaveAsync(new CategoryDraft(null, null, null, kind, rootName, true, false));
        return (await categories.SaveAsync(new CategoryDraft(null, root.Id, null, kind, name, true, false))).Id;
    }

    /// <summary>
    /// Saves through the transaction service; passing id edits that transaction instead of adding
    /// one, and confirmDuplicate lets a suspected repeat through.
    /// </summary>
    public static Task<TransactionListItem> TransactionAsync(
        this TestApp app,
        string type,
        decimal amount,
        DateOnly date,
        int accountId,
        int? categoryId,
        string currency = "PLN",
        string? payee = null,
        int? toAccountId = null,
        decimal? fxRate = null,
        decimal? destinationAmount = null,
        bool confirmDuplicate = false,
        long? id = null) =>
        app.Get<ITransactionService>().SaveAsync(new TransactionDraft(
            id, type, amount, date, accountId, categoryId, currency, payee, null, null,
            toAccountId, null, fxRate, destinationAmount, null, confirmDuplicate));

    /// <summary>
    /// Local-clock date, so tests that use it are relative to the day they run.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
