/*
 * Links expense transactions to a loan whose installment or prepayment categories match the
 * transaction's category, otherwise clearing the link. SyncTransactionAsync sets LoanId on one
 * transaction without saving, so the caller must save. BackfillAsync loads the unlinked expense
 * transactions in loan categories, runs that sync on each, and saves once. Both first confirm
 * through sqlite_master that the two loan tables exist and skip linking when they don't.
 */
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

internal static class LoanRepaymentSync
{
    public static async Task SyncTransactionAsync(
        BranotoDbContext context,
        FinancialTransaction txn,
        CancellationToken cancellationToken = default)
    {
        // The type check ignores case, unlike Backfill's exact "EXPENSE" filter. Any non-expense
        // or missing or non-positive category clears a previous link instead of leaving it.
        if (!string.Equals(txn.Type, "EXPENSE", StringComparison.OrdinalIgnoreCase) ||
            !txn.CategoryId.HasValue ||
            txn.CategoryId.Value <= 0)
        {
            txn.LoanId = null;
            return;
        }

        // Without both loan tables the queries below would fail, so the link is cleared and no
        // loan lookup runs.
        if (!await LoanTablesExistAsync(context, cancellationToken))
        {
            txn.LoanId = null;
            return;
        }

        var hasLoanCategoryRole = await context.LoanCategoryRoles.AsNoTracking().AnyAsync(
            role => role.CategoryId == txn.CategoryId.Value,
            cancellationToken);

        // A role row only marks the category as loan-related; the loan itself is found by account
        // plus its four category columns.
        txn.LoanId = hasLoanCategoryRole
            ? await ResolveLoanIdAsync(context, txn.OrganizationAccountId, txn.CategoryId.Value, cancellationToken)
            : null;
    }

    public static async Task BackfillAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken = default)
    {
        if (!await LoanTablesExistAsync(context, cancellationToken))
        {
            return;
        }

        var loanCategoryIds = await context.LoanCategoryRoles
            .AsNoTracking()
            .Select(role => role.CategoryId)
            .ToListAsync(cancellationToken);

        if (loanCategoryIds.Count == 0)
        {
            return;
        }

        // Zero counts as unlinked like null, and the query is tracked so the LoanId values set by
        // the sync are written by SaveChangesAsync.
        var transactions = await context.FinancialTransactions
            .Where(txn =>
                txn.Type == "EXPENSE"
                && txn.CategoryId != null
                && loanCategoryIds.Contains(txn.CategoryId.Value)
                && (txn.LoanId == null || txn.LoanId == 0))
            .ToListAsync(cancellationToken);

        if (transactions.Count == 0)
        {
            return;
        }

        foreach (var txn in transactions)
        {
            // A transaction can still end up null when no loan of its own account uses that
            // category.
            await SyncTransactionAsync(context, txn, cancellationToken);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    private static async Task<int?> ResolveLoanIdAsync(
        BranotoDbContext context,
        long organizationAccountId,
        int categoryId,
        CancellationToken cancellationToken)
    {
        // With several matching loans and no ordering, whichever row the database returns first
        // wins.
        var loanId = await context.Loans
            .AsNoTracking()
            .Where(loan => loan.OrganizationAccountId == organizationAccountId
                && (loan.CategoryInstallmentPrincipalId == categoryId
                    || loan.CategoryInstallmentInterestId == categoryId
                    || loan.CategoryPrepayPrincipalId == categoryId
                    || loan.CategoryPrepayInterestId == categoryId))
            .Select(loan => (long?)loan.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // The nullable cast makes an empty result null, not 0, and the pattern rejects both null
        // and 0; loan 7 yields 7.
        return loanId is > 0
            ? (int)loanId.Value
            : null;
    }

    private static async Task<bool> LoanTablesExistAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        var connection = context.Database.GetDbConnection();
        // Only a connection opened here is closed in finally, so a caller's already open
        // connection stays open.
        var shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*)
                FROM sqlite_master
                WHERE type = 'table'
                  AND name IN ('pf_loans', 'pf_loan_category_roles');
                """;

            var result = await command.ExecuteScalarAsync(cancellationToken);
            var matches = Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
            // One missing table gives a count of 1, which fails the check.
            return matches == 2;
        }
        finally
        {
            if (shouldClose)
            {
                await connection.CloseAsync();
            }
        }
    }
}
