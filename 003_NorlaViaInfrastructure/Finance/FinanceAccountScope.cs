/*
 * Restricts finance queries for transactions and accounts to the session's organization account by
 * adding a Where on OrganizationAccountId. Both entry points resolve the id the same way. A
 * signed-in user is checked first, then a selected account, and a missing value throws
 * InvalidOperationException before any filter is composed.
 */
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>Zawęża zapytania modułu finansów do konta organizacji bieżącej sesji.</summary>
internal static class FinanceAccountScope
{
    public static IQueryable<FinancialTransaction> ApplyFinancialTransactions(
        IQueryable<FinancialTransaction> query,
        IAccountContext accountContext,
        IUserSession userSession)
    {
        var accountId = RequireAccountId(accountContext, userSession);
        // Only the filter is composed here; the query runs when the caller enumerates it.
        return query.Where(txn => txn.OrganizationAccountId == accountId);
    }

    public static IQueryable<FinancialAccount> ApplyFinancialAccounts(
        IQueryable<FinancialAccount> query,
        IAccountContext accountContext,
        IUserSession userSession)
    {
        var accountId = RequireAccountId(accountContext, userSession);
        return query.Where(account => account.OrganizationAccountId == accountId);
    }

    private static long RequireAccountId(IAccountContext accountContext, IUserSession userSession)
    {
        if (userSession.CurrentUser is null)
        {
            throw new InvalidOperationException("Wymagane zalogowanie.");
        }

        // A user without a selected account fails here, after the login check, so the message
        // reflects the first missing piece.
        return accountContext.Current?.AccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
    }
}
