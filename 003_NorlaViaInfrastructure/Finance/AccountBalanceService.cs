/*
 * Computes the current balance of one financial account from its opening balance and its
 * transaction totals, using a short-lived context from the factory. A selected organisational
 * account must be present in the scope before any query runs.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class AccountBalanceService(
    Microsoft.EntityFrameworkCore.IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountScope accountScope) : IAccountBalanceService
{
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory = dbContextFactory;
    private readonly IAccountScope _accountScope = accountScope;

    public async Task<decimal> GetBalanceAsync(int financialAccountId, CancellationToken cancellationToken = default)
    {
        EnsureAccountScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // An account that does not exist yields an opening balance of 0 rather than an error, so
        // the result for an unknown id rests only on transactions carrying that id.
        var opening = await context.FinancialAccounts
            .Where(account => account.Id == financialAccountId)
            .Select(account => (decimal?)account.OpeningBalance)
            .FirstOrDefaultAsync(cancellationToken) ?? 0m;
        // The nullable cast makes an empty set sum to null, which the ?? turns into 0; type names
        // must match exactly.
        var income = await context.FinancialTransactions
            .Where(txn => txn.Type == "INCOME" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;
        var expense = await context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;
        var transferOut = await context.FinancialTransactions
            .Where(txn => txn.Type == "TRANSFER" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;
        // Incoming transfers count the destination amount, falling back to the source amount when
        // it is null, and are summed in memory after loading.
        var transferIn = (await context.FinancialTransactions
            .Where(txn => txn.Type == "TRANSFER" && txn.DestinationFinancialAccountId == financialAccountId)
            .Select(txn => (decimal?)txn.DestinationAmount ?? txn.Amount)
            .ToListAsync(cancellationToken)).Sum();
        // Example: opening 100, income 50, expense 30, transfers out 20 and transfers in 10 give
        // 110.
        return opening + income - expense - transferOut + transferIn;
    }

    /// <summary>
    /// Only checks that a scope is selected; the queries in this class do not use the selected id
    /// directly.
    /// </summary>
    private void EnsureAccountScope()
    {
        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }
}
