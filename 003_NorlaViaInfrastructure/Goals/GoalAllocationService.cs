/*
 * Splits the value of each goal source (an account balance or a portfolio's NAV) among the goals
 * mapped to it in a scope, and stores one allocation row per goal and source. The two
 * recalculation entry points normalise and deduplicate the sources, then run RecalcForSourceAsync
 * for each one on a single shared context and save once at the end. Because of this, allocations
 * computed for earlier sources in a batch reduce what later sources can give the same goal. The
 * recalculation and total methods first probe the schema and return quietly or zero when it is
 * missing. SourceValueAsync does not probe the schema.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

/// <summary>
/// The factory gives each public call its own short-lived context. TimeProvider supplies the
/// UpdatedAt timestamp written on every upserted row.
/// </summary>
public sealed class GoalAllocationService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountBalanceService balanceService,
    TimeProvider timeProvider)
    : IGoalAllocationService
{
    private static readonly string[] FinishedStatuses = ["DONE", "ACHIEVED", "REALIZED"];

    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // The query only probes whether the allocation table can be queried, so its count is
            // discarded. Any exception, not just a missing table, is reported as false.
            _ = await context.PortfolioGoalAllocations.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task RecalcForScopeAsync(int userId, long accountId, string scope, CancellationToken cancellationToken = default)
    {
        // When the schema is not ready the method does nothing, and no allocations are touched.
        if (!await IsSchemaReadyAsync(cancellationToken)) return;

        scope = GoalScopes.Normalize(scope);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var map = await context.PortfolioGoalSources.AsNoTracking()
            .Where(row => row.UserId == userId && row.GoalType == scope)
            .Select(row => new { row.SourceKind, row.SourceId })
            .ToListAsync(cancellationToken);

        // Collect the distinct sources (source kind + id) mapped in this scope.
        var uniq = new Dictionary<string, (string Kind, int Id)>(StringComparer.OrdinalIgnoreCase);
        // Kinds are trimmed and upper-cased, and rows with a non-positive id or an unknown kind
        // are dropped. Duplicates collapse on the "KIND:id" key, so two rows with "portfolio" and
        // "PORTFOLIO" for id 7 give one recalculation.
        foreach (var row in map)
        {
            var kind = (row.SourceKind ?? string.Empty).Trim().ToUpperInvariant();
            if (row.SourceId <= 0 || !GoalSourceKinds.All.Contains(kind, StringComparer.OrdinalIgnoreCase)) continue;
            uniq[$"{kind}:{row.SourceId}"] = (kind, row.SourceId);
        }

        // Sources run in the order the dictionary yields them. Each pass sees allocations tracked
        // by earlier passes, so this order affects how much the later sources can assign.
        foreach (var (kind, sourceId) in uniq.Values)
        {
            await RecalcForSourceAsync(context, userId, accountId, scope, kind, sourceId, cancellationToken);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task RecalcForSourcesAsync(int userId, long accountId, string scope, IReadOnlyList<(string SourceKind, int SourceId)> sources, CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken)) return;

        scope = GoalScopes.Normalize(scope);

        var uniq = new Dictionary<string, (string Kind, int Id)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rawKind, rawId) in sources)
        {
            var kind = (rawKind ?? string.Empty).Trim().ToUpperInvariant();
            if (rawId <= 0 || !GoalSourceKinds.All.Contains(kind, StringComparer.OrdinalIgnoreCase)) continue;
            uniq[$"{kind}:{rawId}"] = (kind, rawId);
        }

        // Unlike the scope variant, this one returns before opening a context when no valid source
        // remains.
        if (uniq.Count == 0) return;

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        foreach (var (kind, sourceId) in uniq.Values)
        {
            await RecalcForSourceAsync(context, userId, accountId, scope, kind, sourceId, cancellationToken);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<decimal> AssignedTotalAsync(int userId, string scope, int goalId, CancellationToken cancellationToken = default)
    {
        if (!await IsSchemaReadyAsync(cancellationToken)) return 0m;

        scope = GoalScopes.Normalize(scope);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var total = await context.PortfolioGoalAllocations.AsNoTracking()
            .Where(row => row.UserId == userId && row.GoalType == scope && row.GoalId == goalId)
            .SumAsync(row => (decimal?)row.AssignedAmount, cancellationToken);

        return Round((total ?? 0m));
    }

    public async Task<decimal> SourceValueAsync(long accountId, string sourceKind, int sourceId, CancellationToken cancellationToken = default)
    {
        if (sourceId <= 0) return 0m;

        // Only the literal kind ACCOUNT reads a balance, and a negative balance counts as 0. Every
        // other kind is valued as a portfolio.
        if (string.Equals(sourceKind, "ACCOUNT", StringComparison.OrdinalIgnoreCase))
        {
            var balance = await balanceService.GetBalanceAsync(sourceId, cancellationToken);
            return Round(Math.Max(0m, balance));
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await SourcePortfolioValueAsync(context, sourceId, cancellationToken);
    }

    /// <summary>
    /// For every goal linked to the source: Auto goals use
    /// <c>MIN(remaining, source / count(auto goals))</c>; Custom goals use
    /// <c>MIN(remaining, amountValue)</c>. The source is never exceeded.
    /// </summary>
    private async Task RecalcForSourceAsync(BranotoDbContext context, int userId, long accountId, string scope, string sourceKind, int sourceId, CancellationToken cancellationToken)
    {
        // The portfolio kind is valued by its NAV. Any other kind uses the account balance with
        // negatives clamped to 0.
        var sourceValue = string.Equals(sourceKind, GoalSourceKinds.Portfolio, StringComparison.OrdinalIgnoreCase)
            ? await SourcePortfolioValueAsync(context, sourceId, cancellationToken)
            : Math.Max(0m, await balanceService.GetBalanceAsync(sourceId, cancellationToken));
        sourceValue = Round(sourceValue);

        var now = timeProvider.GetUtcNow().UtcDateTime;
        var currency = await SourceCurrencyAsync(context, accountId, sourceKind, sourceId, cancellationToken);

        var map = await context.PortfolioGoalSources.AsNoTracking()
            .Where(row => row.UserId == userId
                          && row.GoalType == scope
                          && row.SourceKind == sourceKind
                          && row.SourceId == sourceId)
            .Select(row => new { row.GoalId, row.AllocationMode, row.AllocationFixedAmount })
            .ToListAsync(cancellationToken);
        var goalIds = map.Select(row => row.GoalId).Distinct().ToList();

        if (goalIds.Count > 0)
        {
            // A goal missing from this lookup gets a target of 0, so its remaining amount is 0 and
            // it is assigned nothing.
            var targetByGoal = await context.PortfolioGoals.AsNoTracking()
                .Where(goal => goalIds.Contains(goal.Id))
                .ToDictionaryAsync(goal => goal.Id, goal => goal.TargetAmount, cancellationToken);

            // Amounts already assigned to each goal from its other sources.
            await context.PortfolioGoalAllocations
                .Where(row => row.UserId == userId && row.GoalType == scope
                              && goalIds.Contains(row.GoalId)
                              && !(row.SourceKind == sourceKind && row.SourceId == sourceId))
                .LoadAsync(cancellationToken);
            // Filtering Local instead of the query result also picks up allocations tracked by
            // earlier sources in the same batch, including rows added or changed but not yet
            // saved. The case-insensitive test excludes this source's own rows.
            var otherByGoal = context.PortfolioGoalAllocations.Local
                .Where(row => row.UserId == userId && row.GoalType == scope
                              && goalIds.Contains(row.GoalId)
                              && !(string.Equals(row.SourceKind, sourceKind, StringComparison.OrdinalIgnoreCase) && row.SourceId == sourceId))
                .GroupBy(row => row.GoalId)
                .ToDictionary(group => group.Key, group => group.Sum(row => row.AssignedAmount));

            // Every mapped goal starts at 0, so a goal that gets nothing still receives an
            // explicit zero row.
            var assignedByGoal = goalIds.ToDictionary(goalId => goalId, _ => 0m);

            // Mapping rows with a null mode count as AUTO. The count is over rows, not distinct
            // goals.
            var autoGoalIds = map
                .Where(row => string.Equals(row.AllocationMode ?? "AUTO", "AUTO", StringComparison.OrdinalIgnoreCase))
                .Select(row => row.GoalId)
                .ToList();

            // The share is fixed up front and is not redistributed. For example, 100 split among 3
            // auto goals gives 33.33 each, leaving 0.01 unassigned. A share a goal cannot absorb
            // also stays unassigned.
            var autoShare = autoGoalIds.Count > 0 ? Round(sourceValue / autoGoalIds.Count) : 0m;
            var available = sourceValue;

            foreach (var row in map)
            {
                targetByGoal.TryGetValue(row.GoalId, out var target);
                otherByGoal.TryGetValue(row.GoalId, out var other);
                // Example: target 800, 400 from other sources and 0 so far here gives 400
                // remaining. With an auto share of 500 and 1000 available, 400 is assigned and 600
                // stays available.
                var remaining = Math.Max(0m, target - other - assignedByGoal[row.GoalId]);

                decimal assigned;
                if (string.Equals(row.AllocationMode ?? "AUTO", "AUTO", StringComparison.OrdinalIgnoreCase))
                    assigned = Math.Min(remaining, autoShare);
                else
                    assigned = Math.Min(remaining, Round(Math.Max(0m, row.AllocationFixedAmount ?? 0m)));

                // Capping by available keeps the total at or below the source value. Rows earlier
                // in the map are served first, so a large custom amount can starve later goals.
                assigned = Round(Math.Min(assigned, available));
                assignedByGoal[row.GoalId] += assigned;
                available -= assigned;
            }

            foreach (var goalId in goalIds)
            {
                await UpsertAllocationAsync(context, userId, scope, goalId, sourceKind, sourceId, currency, assignedByGoal[goalId], now, cancellationToken);
            }
        }

        // Cleanup runs even when no goal is mapped, and in that case it removes every allocation
        // of this source in the scope.
        await CleanupSourceAsync(context, userId, scope, sourceKind, sourceId, goalIds, cancellationToken);
    }

    private static async Task UpsertAllocationAsync(BranotoDbContext context, int userId, string scope, int goalId, string sourceKind, int sourceId, string currency, decimal amount, DateTime now, CancellationToken cancellationToken)
    {
        // Goals are distinct within one source pass, so each one is looked up once. A second Add
        // for the same key in one pass cannot happen.
        var row = await context.PortfolioGoalAllocations
            .FirstOrDefaultAsync(r => r.UserId == userId && r.GoalType == scope
                                      && r.GoalId == goalId && r.SourceKind == sourceKind && r.SourceId == sourceId, cancellationToken);
        if (row is not null)
        {
            row.AssignedAmount = amount;
            row.Currency = currency;
            row.UpdatedAt = now;
        }
        else
        {
            context.PortfolioGoalAllocations.Add(new PortfolioGoalAllocation
            {
                UserId = userId,
                GoalType = scope,
                GoalId = goalId,
                SourceKind = sourceKind,
                SourceId = sourceId,
                Currency = currency,
                AssignedAmount = amount,
                UpdatedAt = now
            });
        }
    }

    /// <summary>Removes allocations for any goal no longer mapped to the source.</summary>
    private static async Task CleanupSourceAsync(BranotoDbContext context, int userId, string scope, string sourceKind, int sourceId, List<int> activeGoalIds, CancellationToken cancellationToken)
    {
        var query = context.PortfolioGoalAllocations
            .Where(row => row.UserId == userId && row.GoalType == scope
                          && row.SourceKind == sourceKind && row.SourceId == sourceId);
        if (activeGoalIds.Count > 0)
        {
            // Without active goals the extra filter is skipped, so the query matches all of the
            // source's rows.
            query = query.Where(row => !activeGoalIds.Contains(row.GoalId));
        }
        var stale = await query.ToListAsync(cancellationToken);
        context.PortfolioGoalAllocations.RemoveRange(stale);
    }

    private static async Task<decimal> SourcePortfolioValueAsync(BranotoDbContext context, int sourceId, CancellationToken cancellationToken)
    {
        var value = await context.PortfolioMetrics.AsNoTracking()
            .Where(metrics => metrics.PortfolioId == sourceId)
            .Select(metrics => (decimal?)metrics.NavValue)
            .FirstOrDefaultAsync(cancellationToken);
        // A portfolio with no metrics row, or a negative NAV, is valued at 0. The result is
        // rounded to cents.
        return Round(Math.Max(0m, value ?? 0m));
    }

    private static async Task<string> SourceCurrencyAsync(BranotoDbContext context, long accountId, string sourceKind, int sourceId, CancellationToken cancellationToken)
    {
        if (string.Equals(sourceKind, "ACCOUNT", StringComparison.OrdinalIgnoreCase))
        {
            // The lookup is limited to sources owned by the given organisation account. A foreign
            // or missing source yields null, which becomes the default currency.
            var currency = await context.FinancialAccounts.AsNoTracking()
                .Where(row => row.Id == sourceId && row.OrganizationAccountId == accountId)
                .Select(row => row.Currency)
                .FirstOrDefaultAsync(cancellationToken);
            return NormalizeCurrency(currency);
        }

        var portfolioCurrency = await context.InvestPortfolios.AsNoTracking()
            .Where(portfolio => portfolio.Id == sourceId && portfolio.OrganizationAccountId == accountId)
            .Select(portfolio => portfolio.BaseCurrency)
            .FirstOrDefaultAsync(cancellationToken);
        return NormalizeCurrency(portfolioCurrency);
    }

    private static string NormalizeCurrency(string? currency)
    {
        // Null falls back to PLN. Input is trimmed and upper-cased, so " usd " becomes "USD",
        // while "EURO" fails the length check and also becomes "PLN".
        var value = (currency ?? "PLN").Trim().ToUpperInvariant();
        return value.Length == 3 ? value : "PLN";
    }

    /// <summary>
    /// Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
