/*
 * Supplies the data a goal form needs and the movement history of a single goal, reading both
 * without change tracking. GetFormOptionsAsync opens its own short-lived context after calling
 * EnsureSession and RequireAccountId. GetMovementHistoryAsync instead uses the context its caller
 * passes in and picks one of two movement tables by the goal's scope.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService : IGoalService
{
    public async Task<GoalFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // The account id this returns is not used here.
        RequireAccountId();

        // await using disposes the context once both queries finish.
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Only active accounts are offered, sorted by name.
        List<GoalAccountOption> accounts = await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.IsActive)
            .OrderBy(account => account.Name)
            .Select(account => new GoalAccountOption(account.Id, account.Name, account.Currency))
            .ToListAsync(cancellationToken);

        // Portfolios have no active filter here, so every portfolio is listed, ordered by name.
        List<GoalPortfolioOption> portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .OrderBy(portfolio => portfolio.Name)
            .Select(portfolio => new GoalPortfolioOption(
                portfolio.Id,
                portfolio.Name,
                portfolio.BaseCurrency,
                portfolio.AccountType))
            .ToListAsync(cancellationToken);

        // The four fixed lists come from static All collections. Only the accounts and portfolios
        // change from call to call.
        return new GoalFormOptions(
            GoalScopes.All,
            GoalTypes.All,
            GoalPriorities.All,
            GoalStatuses.All,
            accounts,
            portfolios);
    }

    private static async Task<IReadOnlyList<GoalMovementItem>> GetMovementHistoryAsync(
        int userId,
        int goalId,
        string scope,
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        // This is an exact, case-sensitive match. Any other scope value, including null, falls
        // through to the regular movement table.
        if (scope == "STRATEGIC")
        {
            // Newest movements come first, and Id breaks ties between movements on the same date
            // so the order stays stable.
            return await context.PortfolioGoalStrategicMovements
                .AsNoTracking()
                .Where(item => item.UserId == userId && item.GoalId == goalId)
                .OrderByDescending(item => item.MovementDate)
                .ThenByDescending(item => item.Id)
                .Select(item => new GoalMovementItem(item.Id, item.MovementDate, item.Amount, item.Note))
                .ToListAsync(cancellationToken);
        }

        return await context.PortfolioGoalMovements
            .AsNoTracking()
            .Where(item => item.UserId == userId && item.GoalId == goalId)
            .OrderByDescending(item => item.MovementDate)
            .ThenByDescending(item => item.Id)
            .Select(item => new GoalMovementItem(item.Id, item.MovementDate, item.Amount, item.Note))
            .ToListAsync(cancellationToken);
    }
}
