/*
 * Builds id-to-name lookup maps for the projects, goals, assets and insurances referenced by a
 * batch of transactions, plus a map of every investment portfolio name. Each category runs its own
 * read-only query, awaited one after another on the shared context, and only when the batch
 * references at least one id of that kind. Any exception in a category leaves that category's map
 * empty, so the other maps are still returned.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    /// <summary>
    /// Returns four maps that are never null: a category with no referenced ids, or whose query
    /// throws, comes back as an empty dictionary.
    /// </summary>
    private async Task<(
        Dictionary<long, string> Projects,
        Dictionary<string, string> Goals,
        Dictionary<long, string> Assets,
        Dictionary<long, string> Insurances)>
        LoadReferenceMapsAsync(
            IReadOnlyList<FinancialTransaction> rows,
            BranotoDbContext context,
            CancellationToken cancellationToken)
    {
        var projects = new Dictionary<long, string>();
        var goals = new Dictionary<string, string>();
        var assets = new Dictionary<long, string>();
        var insurances = new Dictionary<long, string>();

        // Null ids are dropped and duplicates removed, so the query's Contains filter gets each id
        // once and is skipped when the list is empty.
        var projectIds = rows.Where(x => x.ProjectId is not null).Select(x => x.ProjectId!.Value).Distinct().ToList();
        if (projectIds.Count > 0)
        {
            try
            {
                // A blank or whitespace project name is replaced by a label built from the project
                // id, so every found project gets a non-empty value.
                projects = await context.Projects.AsNoTracking()
                    .Where(project => projectIds.Contains(project.Id))
                    .ToDictionaryAsync(project => project.Id, project => string.IsNullOrWhiteSpace(project.Name) ? $"Projekt #{project.Id}" : project.Name, cancellationToken);
            }
            catch { projects = new Dictionary<long, string>(); }
        }

        var goalIds = rows.Where(x => x.GoalId is not null).Select(x => x.GoalId!.Value).Distinct().ToList();
        if (goalIds.Count > 0)
        {
            try
            {
                var goalRows = await context.PortfolioGoals.AsNoTracking()
                    .Where(goal => goalIds.Contains(goal.Id))
                    .Select(goal => new { goal.Id, goal.Scope, goal.Name })
                    .ToListAsync(cancellationToken);
                foreach (var goal in goalRows)
                {
                    // Goal keys combine trimmed, upper-cased scope and id; a goal with id 7 and
                    // scope " retire " is stored as "RETIRE:7".
                    var scope = goal.Scope.Trim().ToUpperInvariant();
                    goals[$"{scope}:{goal.Id}"] = goal.Name;
                    // TryAdd also stores a scope-less key such as ":7" that is not overwritten, so
                    // it keeps the first name seen for that id.
                    goals.TryAdd($":{goal.Id}", goal.Name);
                }
            }
            catch { goals = new Dictionary<string, string>(); }
        }

        var assetIds = rows.Where(x => x.AssetId is not null).Select(x => x.AssetId!.Value).Distinct().ToList();
        if (assetIds.Count > 0)
        {
            try
            {
                // Unlike projects and insurances, asset names are stored as-is, with no fallback
                // for blank names.
                assets = await context.Assets.AsNoTracking()
                    .Where(asset => assetIds.Contains(asset.Id))
                    .ToDictionaryAsync(asset => asset.Id, asset => asset.Name, cancellationToken);
            }
            catch { assets = new Dictionary<long, string>(); }
        }

        var insuranceIds = rows.Where(x => x.InsuranceId is not null).Select(x => x.InsuranceId!.Value).Distinct().ToList();
        if (insuranceIds.Count > 0)
        {
            try
            {
                insurances = await context.Insurances.AsNoTracking()
                    .Where(item => insuranceIds.Contains(item.Id))
                    .ToDictionaryAsync(item => item.Id, item => string.IsNullOrWhiteSpace(item.InsurerName) ? $"Ubezpieczenie #{item.Id}" : item.InsurerName, cancellationToken);
            }
            catch { insurances = new Dictionary<long, string>(); }
        }

        return (projects, goals, assets, insurances);
    }

    /// <summary>
    /// Loads every portfolio rather than filtering by the batch, and returns an empty map if the
    /// query throws.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadPortfolioNamesAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            return await context.InvestPortfolios.AsNoTracking()
                .Select(portfolio => new { portfolio.Id, portfolio.Name })
                .ToDictionaryAsync(portfolio => portfolio.Id, portfolio => portfolio.Name, cancellationToken);
        }
        catch { return new Dictionary<int, string>(); }
    }
}
