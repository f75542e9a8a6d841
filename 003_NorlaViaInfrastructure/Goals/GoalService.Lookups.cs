/*
 * Builds read-only lookups for the goal service: a case-insensitive map from source keys such as
 * "ACCOUNT:7" or "PORTFOLIO:7" to display names, and per-goal movement counts for one user. Both
 * are static, query without change tracking, and use the context the caller passes in.
 */
namespace NorlaVia.Infrastructure.Goals;

using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

public sealed partial class GoalService : IGoalService
{
    private static async Task<Dictionary<string, string>> BuildSourceLabelMapAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        var pairs = await context.FinancialAccounts
            .AsNoTracking()
            .Select(account => new { Key = $"ACCOUNT:{account.Id}", account.Name })
            .ToListAsync(cancellationToken);

        var portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .Select(portfolio => new { Key = $"PORTFOLIO:{portfolio.Id}", portfolio.Name })
            .ToListAsync(cancellationToken);

        // Ignoring case lets "account:7" find the same name as "ACCOUNT:7".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in pairs.Concat(portfolios))
        {
            // Assigning through the indexer, rather than Add, keeps the last name for a repeated
            // key instead of throwing.
            result[pair.Key] = pair.Name;
        }

        return result;
    }

    private static async Task<Dictionary<int, int>> GetGoalMovementCountsAsync(int userId, List<int> goalIds, string scope, BranotoDbContext context, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty map without querying the database.
        if (goalIds.Count == 0)
        {
            return new Dictionary<int, int>();
        }

        // The match is exact and case-sensitive; any other scope, null included, counts regular
        // movements.
        if (scope == "STRATEGIC")
        {
            // Goals with no matching movements get no entry in the result.
            return await context.PortfolioGoalStrategicMovements
                .AsNoTracking()
                .Where(item => item.UserId == userId && goalIds.Contains(item.GoalId))
                .GroupBy(item => item.GoalId)
                .Select(group => new { GoalId = group.Key, Count = group.Count() })
                .ToDictionaryAsync(row => row.GoalId, row => row.Count, cancellationToken);
        }

        return await context.PortfolioGoalMovements
            .AsNoTracking()
            .Where(item => item.UserId == userId && goalIds.Contains(item.GoalId))
            .GroupBy(item => item.GoalId)
            .Select(group => new { GoalId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(row => row.GoalId, row => row.Count, cancellationToken);
    }
}
