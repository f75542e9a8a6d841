/*
 * Builds the lookup lists a transaction form needs: active accounts, portfolios and child
 * categories are each read untracked from one short-lived context and projected to id, name and
 * one extra field. These are returned with the fixed list of transaction types.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    private async Task<TransactionFormOptions?> LoadFormOptionsCoreAsync(CancellationToken cancellationToken)
    {
        EnsureSession();
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Runs before the account query, which sorts on IsDefault.
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(db, cancellationToken);
        // Sorting descending on a boolean puts default accounts (true) ahead of the rest, and each
        // group is then ordered by name.
        var accounts = await db.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.IsActive)
            .OrderByDescending(account => account.IsDefault)
            .ThenBy(account => account.Name)
            .Select(account => new TransactionLookupOption(account.Id, account.Name, account.Currency))
            .ToListAsync(cancellationToken);
        IReadOnlyList<TransactionLookupOption> portfolios;
        try
        {
            // Any exception from this query leaves portfolios empty, so the form still loads
            // without them.
            portfolios = await db.InvestPortfolios
                .AsNoTracking()
                .OrderBy(portfolio => portfolio.Name)
                .Select(portfolio => new TransactionLookupOption(
                    portfolio.Id,
                    portfolio.Name,
                    portfolio.AccountType))
                .ToListAsync(cancellationToken);
        }
        catch
        {
            portfolios = Array.Empty<TransactionLookupOption>();
        }
        // Categories without a parent are left out, so only subcategories are offered.
        var categories = await db.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive && category.ParentId != null)
            .OrderBy(category => category.Name)
            .Select(category => new TransactionLookupOption(category.Id, category.Name, category.Kind))
            .ToListAsync(cancellationToken);
        return new TransactionFormOptions(
            accounts,
            portfolios,
            categories,
            TransactionTypes.All);
    }
}
