using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>Odczyty historii spłat kredytu (transakcje z <c>loan_id</c> i kategorią o roli kredytowej).</summary>
public sealed partial class LoanAmortizationEngine
{
    /// <summary>Spłacony kapitał do <paramref name="asOf"/>: raty kapitałowe (<c>INST_PRINCIPAL</c>) i nadpłaty kapitału (<c>PREPAY_PRINCIPAL</c>).</summary>
    private static async Task<decimal> FetchPrincipalPaidAsync(
        BranotoDbContext context, long loanId, DateOnly asOf, CancellationToken cancellationToken)
    {
        // Includes repayments dated on asOf itself. The sum is computed in memory after the
        // amounts are loaded.
        var amounts = await PrincipalRepayments(context)
            .Where(txn => txn.LoanId == loanId && txn.TransactionDate <= asOf)
            .Select(txn => txn.Amount)
            .ToListAsync(cancellationToken);
        return amounts.Sum();
    }

    /// <summary>Spłaty kapitału wszystkich kredytów: wydatki z <c>loan_id</c> w kategoriach <c>INST_PRINCIPAL</c> i <c>PREPAY_PRINCIPAL</c>.</summary>
    internal static IQueryable<FinancialTransaction> PrincipalRepayments(BranotoDbContext context)
    {
        // This query is not executed on its own. It is composed into the returned query as a
        // Contains subquery.
        var principalCategoryIds = context.LoanCategoryRoles.AsNoTracking()
            .Where(role => role.RoleCode == LoanRoleCodes.InstallmentPrincipal || role.RoleCode == LoanRoleCodes.PrepayPrincipal)
            .Select(role => role.CategoryId);
        return context.FinancialTransactions.AsNoTracking()
            .Where(txn => txn.LoanId != null
                          && txn.Type == "EXPENSE"
                          && txn.CategoryId != null
                          && principalCategoryIds.Contains(txn.CategoryId.Value));
    }

    /// <summary>Dzień raty wywnioskowany z historii: najczęstszy dzień miesiąca rat kapitałowych; bez historii dzień <paramref name="asOf"/>.</summary>
    private static async Task<int> InferPaymentDayAsync(
        BranotoDbContext context, long loanId, DateOnly asOf, CancellationToken cancellationToken)
    {
        // Only installment principal counts here, so prepayments made on other days do not affect
        // the inferred day.
        var dates = await (
                from txn in context.FinancialTransactions.AsNoTracking()
                join role in context.LoanCategoryRoles.AsNoTracking() on txn.CategoryId equals role.CategoryId
                where txn.LoanId == loanId
                      && txn.Type == "EXPENSE"
                      && txn.TransactionDate <= asOf
                      && role.RoleCode == LoanRoleCodes.InstallmentPrincipal
                select txn.TransactionDate)
            .ToListAsync(cancellationToken);
        // Ties on frequency go to the day with the latest payment. For example, days 5 and 10 each
        // paid three times, with 10 most recent, gives 10.
        return dates.Count == 0
            ? asOf.Day
            : dates.GroupBy(date => date.Day)
                .OrderByDescending(group => group.Count())
                .ThenByDescending(group => group.Max())
                .First().Key;
    }
}
