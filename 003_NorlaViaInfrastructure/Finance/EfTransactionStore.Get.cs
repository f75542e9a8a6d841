/*
 * Loads one financial transaction by id and turns it into a list item, resolving names from
 * account, portfolio, category and reference lookups read in the same context; form options come
 * from a shared core loader.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    public async Task<TransactionListItem?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // Each call creates its own context, which is disposed when the method returns.
        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var transaction = await dbContext.FinancialTransactions
            .AsNoTracking()
            .FirstOrDefaultAsync(txn => txn.Id == id, cancellationToken);
        // An unknown id returns null before any lookup table is queried.
        if (transaction is null)
        {
            return null;
        }

        // Account ids are cast to long so the dictionary keys are long.
        var lookup = await dbContext.FinancialAccounts
            .AsNoTracking()
            .Select(account => new { account.Id, account.Name })
            .ToDictionaryAsync(item => (long)item.Id, item => item.Name, cancellationToken);
        var portfolioNames = await LoadPortfolioNamesAsync(dbContext, cancellationToken);
        var categories = await dbContext.FinancialCategories
            .AsNoTracking()
            .Select(category => new { category.Id, category.Name })
            .ToDictionaryAsync(item => item.Id, item => item.Name, cancellationToken);
        // Passing a one-element array limits the reference maps to this transaction's references.
        var (projects, goals, assets, insurances) = await LoadReferenceMapsAsync([transaction], dbContext, cancellationToken);
        return MapItem(transaction, lookup, portfolioNames, categories, projects, goals, assets, insurances);
    }

    public async Task<TransactionFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
        => (await LoadFormOptionsCoreAsync(cancellationToken))!;
}
