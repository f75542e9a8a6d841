/*
 * Lists financial transactions for the current session. It builds an untracked query narrowed by
 * the normalized filters and loads name lookups for accounts, portfolios and categories. It then
 * either keeps only rows flagged as potential duplicates or orders all rows newest first.
 * Per-currency totals and the visible count cover every filtered row, so they stay the same
 * whichever page is requested. A PerPage of zero or less returns all rows as one page; otherwise
 * the page is sliced in memory. Project, goal, asset and insurance lookups are loaded only for the
 * rows being returned.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    public async Task<TransactionListResult> ListAsync(TransactionListFilters filters, CancellationToken cancellationToken)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var normalizedFilters = NormalizeFilters(filters);

        IQueryable<FinancialTransaction> query = context.FinancialTransactions.AsNoTracking();
        query = ApplyScopeFilters(query, normalizedFilters);

        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Select(account => new { account.Id, account.Name })
            .ToDictionaryAsync(account => (long)account.Id, account => account.Name, cancellationToken);
        var portfolios = await LoadPortfolioNamesAsync(context, cancellationToken);
        var categories = await context.FinancialCategories.AsNoTracking()
            .Select(category => new { category.Id, category.Name })
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        List<FinancialTransaction> pageRows;

        IReadOnlyList<FinancialTransaction> filteredRows;

        if (normalizedFilters.PotentialDuplicates)
        {
            var rowsToDedupe = await query.ToListAsync(cancellationToken);
            // Duplicate detection receives every matching row, so the whole filtered set is loaded
            // into memory before paging.
            var duplicateIds = await FindPotentialDuplicateIdsAsync(context, rowsToDedupe, cancellationToken);

            // Ordering by amount first places rows with equal amounts next to each other, with the
            // newest first among them.
            List<FinancialTransaction> deduped = rowsToDedupe
                .Where(row => duplicateIds.Contains(row.Id))
                .OrderBy(row => row.Amount)
                .ThenByDescending(row => row.TransactionDate)
                .ThenByDescending(row => row.Id)
                .ToList();

            filteredRows = deduped;
            // When paging is requested, this starts empty and is replaced by the page slice taken
            // further down.
            pageRows = normalizedFilters.PerPage <= 0 ? deduped : [];
        }
        else
        {
            var filtered = await query
                .OrderByDescending(row => row.TransactionDate)
                .ThenByDescending(row => row.Id)
                .ToListAsync(cancellationToken);
            filteredRows = filtered;

            pageRows = normalizedFilters.PerPage <= 0 ? filtered : [];
        }

        var currencyTotals = filteredRows
            .GroupBy(row => row.Currency, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new TransactionCurrencyTotals(
                group.Key,
                group.Where(row => row.Type == TransactionTypes.Income).Sum(row => row.Amount),
                group.Where(row => row.Type == TransactionTypes.Expense).Sum(row => row.Amount)))
            .ToList();

        var visibleTotal = filteredRows.Count;
        int page;
        int perPage;

        if (normalizedFilters.PerPage <= 0)
        {
            page = 1;
            // With no matching rows, perPage ends up as 0.
            perPage = visibleTotal;
        }
        else
        {
            // Out-of-range sizes are pulled into range: 5 becomes 10 and 1000 becomes 500. For
            // example, page 3 with perPage 20 skips 40 rows.
            perPage = Math.Clamp(normalizedFilters.PerPage, 10, 500);
            page = Math.Max(1, normalizedFilters.Page);
            pageRows = filteredRows
                .Skip((page - 1) * perPage)
                .Take(perPage)
                .ToList();
        }

        var (projects, goals, assets, insurances) = await LoadReferenceMapsAsync(pageRows, context, cancellationToken);

        var items = pageRows
            .Select(row => MapItem(row, accounts, portfolios, categories, projects, goals, assets, insurances))
            .ToList();

        return new TransactionListResult(items, new TransactionListSummary(visibleTotal, currencyTotals), page, perPage, visibleTotal);
    }
}
