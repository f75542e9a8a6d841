using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore(IDbContextFactory<BranotoDbContext> dbContextFactory) : ITransactionStore
{
    public async Task<TransactionListItem?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var transaction = await dbContext.FinancialTransactions
            .AsNoTracking()
            .FirstOrDefaultAsync(txn => txn.Id == id, cancellationToken);
        if (transaction is null)
        {
            return null;
        }

        var lookup = await dbContext.FinancialAccounts
            .AsNoTracking()
            .Select(account => new { account.Id, account.Name })
            .ToDictionaryAsync(item => (long)item.Id, item => item.Name, cancellationToken);
        var portfolioNames = await LoadPortfolioNamesAsync(dbContext, cancellationToken);
        var categories = await dbContext.FinancialCategories
            .AsNoTracking()
            .Select(category => new { category.Id, category.Name })
            .ToDictionaryAsync(item => item.Id, item => item.Name, cancellationToken);
        var (linkedTransactions, parentMap, relatedAccountNumbers, splitCounts) = await LoadLinkNamesAsync(dbContext, [transaction], cancellationToken);
        return MapItem(transaction, lookup, portfolioNames, categories, linkedTransactions, parentMap, relatedAccountNumbers, splitCounts);
    }

    public async Task<TransactionFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var accounts = await dbContext.FinancialAccounts
            .AsNoTracking()
            .OrderBy(account => account.SortOrder)
            .ThenBy(account => account.Name)
            .Select(account => new TransactionLookupOption(account.Id, account.Name))
            .ToListAsync(cancellationToken);
        var portfolios = await dbContext.FinancialGoals
            .AsNoTracking()
            .OrderBy(goal => goal.Name)
            .Select(goal => new TransactionLookupOption(goal.GoalId, goal.Name))
            .ToListAsync(cancellationToken);
        var categories = await dbContext.FinancialCategories
            .AsNoTracking()
            .OrderBy(category => category.Type)
            .ThenBy(category => category.Name)
            .Select(category => new TransactionLookupOption(category.Id, category.Name))
            .ToListAsync(cancellationToken);
        var linkableTransactions = await dbContext.FinancialTransactions
            .AsNoTracking()
            .OrderByDescending(item => item.Date)
            .ThenByDescending(item => item.Id)
            .Take(2500)
            .Select(item => new TransactionLookupOption(item.Id, $"{item.Date:yyyy-MM-dd} | {item.Description} | {item.Amount:0.00} | {item.AccountNumber}"))
            .ToListAsync(cancellationToken);

        foreach (var goal in FinanceGoalSupport.GetBuiltInGoals())
        {
            if (portfolios.Any(item => item.Id == goal.GoalId))
            {
                continue;
            }

            portfolios.Add(new TransactionLookupOption(goal.GoalId, goal.Name));
        }

        portfolios = portfolios
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new TransactionFormOptions(accounts, portfolios, FinanceGoalSupport.GetCategoryOptions(categories), linkableTransactions);
    }
}
