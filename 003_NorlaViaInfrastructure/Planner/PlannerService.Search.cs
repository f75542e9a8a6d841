/*
 * Finds expense transactions to link to a case. It trims the query, loads every EXPENSE row
 * without tracking (optionally limited to one category), and filters those rows in memory, either
 * by amount or by a case-insensitive text match. It keeps the 50 newest rows and then looks up
 * their category names in a second query. A session is required, and a null or blank query returns
 * an empty list before any context is opened.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Planner;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService
{
    /// <summary>
    /// Wydatki do powiązania ze sprawą: po kwocie (gdy zapytanie jest liczbą; bez części ułamkowej —
    /// cała złotówka) albo po fragmencie odbiorcy lub opisu; najnowsze najpierw.
    /// </summary>
    public async Task<IReadOnlyList<PlannerTransactionCandidate>> SearchTransactionsAsync(
        string query,
        int? financialCategoryId = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        var text = query?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return [];
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var expenses = context.FinancialTransactions.AsNoTracking().Where(txn => txn.Type == "EXPENSE");
        if (financialCategoryId is { } categoryId)
        {
            expenses = expenses.Where(txn => txn.CategoryId == categoryId);
        }

        // When the parse reports whole units, the truncated absolute amount is compared, so a
        // query amount of 12 matches both -12.00 and -12.99. Otherwise the absolute amount must be
        // exactly equal. The sign is ignored in both cases.
        var isAmount = TryParseAmountQuery(text, out var amount, out var wholeUnits);
        // Filtering runs after ToListAsync, so it uses .NET string comparison in the current
        // culture. Rows are ordered newest date first, with Id breaking ties, so the 50-row cut is
        // stable.
        var rows = (await expenses.ToListAsync(cancellationToken))
            .Where(txn => isAmount
                ? wholeUnits ? decimal.Truncate(Math.Abs(txn.Amount)) == amount : Math.Abs(txn.Amount) == amount
                : (txn.Payee?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                  || (txn.Description?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .OrderByDescending(txn => txn.TransactionDate)
            .ThenByDescending(txn => txn.Id)
            .Take(50)
            .ToList();
        // Only the categories of the returned rows are fetched. A category id with no matching
        // category row gives a null name.
        var categoryIds = rows.Where(txn => txn.CategoryId != null).Select(txn => txn.CategoryId!.Value).Distinct().ToList();
        var categoryNames = await context.FinancialCategories.AsNoTracking()
            .Where(category => categoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
        return rows.Select(txn => new PlannerTransactionCandidate(
                txn.Id, txn.TransactionDate, Round(txn.Amount), txn.Currency, txn.Payee!, txn.Description!,
                txn.CategoryId is { } id ? categoryNames.GetValueOrDefault(id)! : null!))
            .ToList();
    }
}
