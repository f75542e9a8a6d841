/*
 * Builds, for each goal, the realized expense groups shown against it, converted into the goal's
 * plan currency. Expense transactions linked to any of the goals are fetched in one query,
 * filtered by scope in memory, and grouped per goal by currency with account names attached. A
 * goal with no linked transactions falls back to rows taken from a budget category up to its due
 * date. Each non-empty set of groups is then converted using the plan currency resolved from that
 * goal's sources.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService : IGoalService
{
    private async Task<Dictionary<int, List<GoalRealizedExpenseGroup>>> LoadRealizedExpenseGroupsByGoalIdAsync(
        BranotoDbContext context,
        int userId,
        long accountId,
        string scope,
        List<PortfolioGoal> goals,
        List<PortfolioGoalSource> allSources,
        IReadOnlyDictionary<string, string> sourceCurrencies,
        CancellationToken cancellationToken)
    {
        // Every goal gets an empty list up front, so callers always find a key; duplicate goal ids
        // would make ToDictionary throw here.
        var result = goals.ToDictionary(goal => goal.Id, _ => new List<GoalRealizedExpenseGroup>());
        if (goals.Count == 0)
        {
            return result;
        }

        var goalIds = goals.Select(goal => goal.Id).ToList();

        List<FinancialTransaction> transactions;
        try
        {
            // The query keeps anything from this account or this user; the narrower scope rule is
            // applied afterwards on the loaded list.
            transactions = await context.FinancialTransactions.AsNoTracking()
                .Where(txn => txn.Type == "EXPENSE" && txn.GoalId != null && goalIds.Contains(txn.GoalId.Value) &&
                               (txn.OrganizationAccountId == accountId || txn.UserId == userId))
                .OrderBy(txn => txn.Currency)
                .ThenByDescending(txn => txn.TransactionDate)
                .ThenByDescending(txn => txn.Id)
                .ToListAsync(cancellationToken);
        }
        catch
        {
            // Any query failure yields empty groups for every goal instead of propagating.
            return result;
        }

        transactions = transactions.Where(t => TransactionMatchesScope(t, accountId, userId, scope)).ToList();

        var accountNames = await context.FinancialAccounts.AsNoTracking()
            .Select(account => new { account.Id, account.Name })
            .ToDictionaryAsync(account => (long)account.Id, account => account.Name, cancellationToken);

        var rowsByGoal = transactions
            .GroupBy(txn => txn.GoalId!.Value)
            .ToDictionary(group => group.Key, group => GroupExpenseRowsByCurrency(group, accountNames));

        foreach (var goal in goals)
        {
            List<GoalRealizedExpenseGroup> groups;
            // Only goals with no linked transactions reach the budget-category fallback.
            if (rowsByGoal.TryGetValue(goal.Id, out var goalGroups) && goalGroups.Count > 0)
            {
                groups = goalGroups;
            }
            else
            {
                var rows = await RealizedExpenseRowsFromBudgetCategoryAsync(
                    context, userId, accountId, scope, goal.Id, goal.DueDate, cancellationToken);
                groups = rows.Count > 0
                    ? GroupExpenseRowsByCurrency(rows, accountNames)
                    : new List<GoalRealizedExpenseGroup>();
            }

            // A goal with nothing found keeps the empty list created at the start.
            if (groups.Count == 0)
            {
                continue;
            }

            var goalSources = allSources.Where(s => s.GoalId == goal.Id).ToList();
            var planCurrency = ResolvePlanCurrency(goal, goalSources, sourceCurrencies);
            result[goal.Id] = await ConvertExpenseGroupsToPlanAsync(groups, planCurrency, cancellationToken);
        }

        return result;
    }
}
