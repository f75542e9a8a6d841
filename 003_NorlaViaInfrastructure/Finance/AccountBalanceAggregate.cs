/*
 * Computes balances for active financial accounts by adding each account's transaction totals to
 * its opening balance. ListAsync loads the type-filtered accounts first, then reads their
 * transactions, optionally only those dated before a cutoff, and sums income, expense, outgoing
 * and incoming transfers per account in memory before rounding. AggregateAsync reuses ListAsync
 * and adds the per-account results together. Type filters are first normalized to trimmed
 * uppercase sets, and ApplyTypeFilter applies them inside the account query.
 */
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

internal static partial class AccountBalanceAggregate
{
    public static async Task<decimal> AggregateAsync(
        BranotoDbContext context,
        DateOnly? beforeDate,
        IReadOnlyCollection<string>? includeTypes,
        IReadOnlyCollection<string>? excludeTypes,
        CancellationToken cancellationToken)
    {
        // The total is a sum of balances already rounded to two decimals, and it is 0 when no
        // account matches.
        var rows = await ListAsync(context, beforeDate, includeTypes, excludeTypes, cancellationToken);
        return rows.Sum(static row => row.Balance);
    }

    public static async Task<IReadOnlyList<AccountBalanceRow>> ListAsync(
        BranotoDbContext context,
        DateOnly? beforeDate,
        IReadOnlyCollection<string>? includeTypes,
        IReadOnlyCollection<string>? excludeTypes,
        CancellationToken cancellationToken)
    {
        // A null or empty list becomes null, which means that side of the filter is not applied at
        // all.
        var include = NormalizeTypes(includeTypes);
        var exclude = NormalizeTypes(excludeTypes);

        var accounts = await ApplyTypeFilter(
                context.FinancialAccounts
                    .AsNoTracking()
                    .Where(account => account.IsActive),
                include,
                exclude)
            .OrderBy(account => account.Name)
            .ThenBy(account => account.Id)
            .Select(account => new
            {
                account.Id,
                account.Name,
                account.Type,
                account.Currency,
                account.OpeningBalance
            })
            .ToListAsync(cancellationToken);

        // Returning early skips both transaction queries when no account passed the filters.
        if (accounts.Count == 0)
        {
            return [];
        }

        var accountIds = accounts.Select(account => (long)account.Id).ToList();
        var transactions = context.FinancialTransactions.AsNoTracking().AsQueryable();

        // The cutoff is exclusive, so transactions dated on beforeDate itself are left out.
        if (beforeDate.HasValue)
        {
            transactions = transactions.Where(txn => txn.TransactionDate < beforeDate.Value);
        }

        // The same date-filtered query is used again below for incoming transfers, so both reads
        // see the same cutoff.
        var rawRows = await transactions
            .Where(txn => txn.FinancialAccountId != null && accountIds.Contains(txn.FinancialAccountId.Value))
            .Select(txn => new
            {
                AccountId = txn.FinancialAccountId!.Value,
                txn.Type,
                txn.Amount
            })
            .ToListAsync(cancellationToken);

        // Type values are compared exactly here, so a row whose type differs in case or spelling
        // falls into none of the totals.
        var incomeByAccount = rawRows
            .Where(row => row.Type == "INCOME")
            .GroupBy(row => row.AccountId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

        var expenseByAccount = rawRows
            .Where(row => row.Type == "EXPENSE")
            .GroupBy(row => row.AccountId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

        // A transfer lowers its source account by Amount.
        var transferOutByAccount = rawRows
            .Where(row => row.Type == "TRANSFER")
            .GroupBy(row => row.AccountId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

        // Incoming transfers are matched by destination and credit DestinationAmount when it is
        // set, otherwise Amount; a transfer between two listed accounts is counted on both sides.
        var transferInRows = await transactions
            .Where(txn => txn.Type == "TRANSFER"
                && txn.DestinationFinancialAccountId != null
                && accountIds.Contains(txn.DestinationFinancialAccountId.Value))
            .Select(txn => new
            {
                AccountId = txn.DestinationFinancialAccountId!.Value,
                Amount = txn.DestinationAmount ?? txn.Amount
            })
            .ToListAsync(cancellationToken);

        var transferInByAccount = transferInRows
            .GroupBy(row => row.AccountId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

        var rows = new List<AccountBalanceRow>(accounts.Count);
        foreach (var account in accounts)
        {
            // GetValueOrDefault yields 0 for an account with no rows of that kind.
            decimal incoming = incomeByAccount.GetValueOrDefault(account.Id);
            decimal outgoing = expenseByAccount.GetValueOrDefault(account.Id);
            decimal transferOut = transferOutByAccount.GetValueOrDefault(account.Id);
            decimal transferIn = transferInByAccount.GetValueOrDefault(account.Id);
            // For example, an opening balance of 100 with income 50, expense 20, transfers out 30
            // and transfers in 10.5 gives 110.5.
            decimal balance = account.OpeningBalance + incoming - outgoing - transferOut + transferIn;
            // Rounding uses two decimals away from zero, so 12.345 becomes 12.35 and -12.345
            // becomes -12.35.
            rows.Add(new AccountBalanceRow(
                account.Id,
                account.Name,
                account.Type,
                account.Currency,
                decimal.Round(balance, 2, MidpointRounding.AwayFromZero)));
        }

        return rows;
    }

    /// <summary>
    /// Include is applied before exclude, so a type named in both sets is dropped.
    /// </summary>
    private static IQueryable<FinancialAccount> ApplyTypeFilter(
        IQueryable<FinancialAccount> accounts,
        HashSet<string>? include,
        HashSet<string>? exclude)
    {
        if (include is not null)
        {
            accounts = accounts.Where(account => include.Contains(account.Type.ToUpper()));
        }

        if (exclude is not null)
        {
            accounts = accounts.Where(account => !exclude.Contains(account.Type.ToUpper()));
        }

        return accounts;
    }

    /// <summary>
    /// The ordinal set also removes duplicates, so " cash" and "CASH" count as one entry.
    /// </summary>
    private static HashSet<string>? NormalizeTypes(IReadOnlyCollection<string>? types)
    {
        if (types == null || types.Count == 0)
        {
            return null;
        }

        return types
            .Select(type => type.Trim().ToUpperInvariant())
            .ToHashSet(StringComparer.Ordinal);
    }
}
