/*
 * Works out a goal's current progress amount from whichever source applies, builds the goal's
 * detail view, removes single movements and freezes progress when a status changes.
 * ComputeCurrentAmountAsync picks the source in a fixed order: a stored amount on finished goals,
 * then for dedicated goals allocations or linked source values, otherwise a single linked budget
 * category, and last the sum of movements. BuildDetailAsync and FreezeAndSetStatusAsync both call
 * it with their own database context, and only the freeze path writes its result back. The
 * currency helpers turn expense groups into one plan currency, falling back to PLN for missing or
 * malformed codes.
 */
using System.Linq.Expressions;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService : IGoalService
{
    /// <summary>
    /// Removes one movement and takes its amount off the goal's stored CurrentAmount in the same
    /// save. For example, 500 minus a 120 movement leaves 380. The result is not floored at zero.
    /// </summary>
    public async Task DeleteMovementAsync(string scope, int goalId, int movementId, CancellationToken cancellationToken = default)
    {
        var authorized = _authorization.RequireEdit();
        var user = authorized.User;

        scope = GoalScopes.Normalize(scope);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The goal must belong to the current user and match the normalized scope, so a movement
        // cannot be deleted through another user's goal or the wrong scope.
        var goal = await context.PortfolioGoals.FirstOrDefaultAsync(item => item.Id == goalId && item.UserId == user.Id && item.Scope == scope, cancellationToken)
                   ?? throw new GoalValidationException("id", "Cel nie istnieje.");

        decimal removedAmount;

        // Strategic goals keep their movements in a separate table, so the scope picks which set
        // to search. The comparison runs on the scope after normalization.
        if (scope == "STRATEGIC")
        {
            var movement = await context.PortfolioGoalStrategicMovements.FirstOrDefaultAsync(item => item.Id == movementId && item.UserId == user.Id && item.GoalId == goalId, cancellationToken)
                           ?? throw new GoalValidationException("movement_id", "Ruch nie istnieje.");
            removedAmount = movement.Amount;
            context.PortfolioGoalStrategicMovements.Remove(movement);
        }
        else
        {
            var movement = await context.PortfolioGoalMovements.FirstOrDefaultAsync(item => item.Id == movementId && item.UserId == user.Id && item.GoalId == goalId, cancellationToken)
                           ?? throw new GoalValidationException("movement_id", "Ruch nie istnieje.");
            removedAmount = movement.Amount;
            context.PortfolioGoalMovements.Remove(movement);
        }

        // The goal and the removed movement are tracked by the same context, so this single
        // SaveChangesAsync commits both changes together.
        goal.CurrentAmount = Round(goal.CurrentAmount - removedAmount);
        goal.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task FreezeAndSetStatusAsync(string scope, int id, string status, CancellationToken cancellationToken)
    {
        var authorized = _authorization.RequireEdit();
        var user = authorized.User;
        // The returned account id is not used here.
        RequireAccountId();
        scope = GoalScopes.Normalize(scope);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var goal = await context.PortfolioGoals.FirstOrDefaultAsync(item => item.Id == id && item.UserId == user.Id && item.Scope == scope, cancellationToken)
                   ?? throw new GoalValidationException("id", "Cel nie istnieje.");
        var sources = await context.PortfolioGoalSources.AsNoTracking()
            .Where(source => source.UserId == user.Id && source.GoalType == scope && source.GoalId == id)
            .ToListAsync(cancellationToken);
        // liveOnly: true skips the finished-status shortcut in ComputeCurrentAmountAsync, so the
        // amount is recomputed from the sources and not read back from the stored value.
        var liveAmount = await ComputeCurrentAmountAsync(context, user.Id, goal, sources, liveOnly: true, cancellationToken);
        // Freezing never lowers progress, and a positive target caps it. For example, stored 300,
        // live 450 and target 400 give 400. With a target of 0 the cap is skipped.
        var frozen = Round(Math.Max(goal.CurrentAmount, liveAmount));
        if (goal.TargetAmount > 0m)
            frozen = Math.Min(frozen, Round(goal.TargetAmount));
        goal.CurrentAmount = frozen;
        goal.Status = status;
        goal.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task<GoalDetail> BuildDetailAsync(Persistence.BranotoDbContext context, int userId, PortfolioGoal goal, CancellationToken cancellationToken)
    {
        // Primary sources come first, then lower ids, which fixes the order of the badges built
        // from them.
        var sources = await context.PortfolioGoalSources.AsNoTracking()
            .Where(source => source.UserId == userId && source.GoalType == goal.Scope && source.GoalId == goal.Id)
            .OrderByDescending(source => source.IsPrimary)
            .ThenBy(source => source.Id)
            .ToListAsync(cancellationToken);
        var sourceLabels = await BuildSourceLabelMapAsync(context, cancellationToken);
        var badges = BuildSourceBadges(goal, sources, sourceLabels);
        // liveOnly: false lets a finished goal show its frozen CurrentAmount and not a recomputed
        // one.
        var current = await ComputeCurrentAmountAsync(context, userId, goal, sources, liveOnly: false, cancellationToken);
        var movements = await GetMovementHistoryAsync(userId, goal.Id, goal.Scope, context, cancellationToken);
        // Only tasks with a CompletedAt value are selected, which is why the null-forgiving
        // CompletedAt!.Value below cannot fail. The newest completions come first, with ties
        // broken by the higher id.
        var completedPlannerTasks = (await context.PlannerTasks.AsNoTracking()
                .Where(task => task.GoalId == goal.Id && task.CompletedAt != null)
                .OrderByDescending(task => task.CompletedAt)
                .ThenByDescending(task => task.Id)
                .ToListAsync(cancellationToken))
            .Select(task => new PlannerCompletedTaskLink(
                task.Id,
                task.Title,
                task.CompletedAt!.Value,
                task.DueDate,
                PlannerPriorities.Label(task.Priority)))
            .ToList();
        return new GoalDetail(
            goal.Id,
            goal.Scope,
            goal.Name,
            goal.GoalType,
            Round(goal.TargetAmount),
            current,
            ProgressPercent(goal.TargetAmount, current),
            Math.Max(0m, Round(goal.TargetAmount - current)),
            goal.DueDate,
            goal.Priority,
            goal.Status,
            goal.IsDedicated,
            NullIfEmpty(goal.Note),
            badges,
            movements,
            completedPlannerTasks);
    }

    /// <summary>
    /// Returns the first source that applies, capped by CapToTarget. A negative TargetAmount counts
    /// as 0 for that cap.
    /// </summary>
    private async Task<decimal> ComputeCurrentAmountAsync(
        Persistence.BranotoDbContext context,
        int userId,
        PortfolioGoal goal,
        List<PortfolioGoalSource> sources,
        bool liveOnly,
        CancellationToken cancellationToken)
    {
        var target = Math.Max(0m, goal.TargetAmount);
        // Finished goals keep the amount frozen at completion. A stored value at or below 0.00001
        // counts as absent, so the code falls through to live computation.
        if (!liveOnly && GoalStatuses.IsFinished(goal.Status) && goal.CurrentAmount > 0.00001m)
            return CapToTarget(goal.CurrentAmount, target);

        // With no source rows, LegacySources(goal) supplies the sources.
        var effectiveSources = sources.Count > 0 ? sources : LegacySources(goal);
        if (goal.IsDedicated)
        {
            // Allocations win only when the allocation schema is ready and the assigned total is
            // above the near-zero threshold. Otherwise the code sums the values of the linked
            // sources.
            if (await _allocationService.IsSchemaReadyAsync(cancellationToken))
            {
                var allocated = await _allocationService.AssignedTotalAsync(userId, goal.Scope, goal.Id, cancellationToken);
                if (allocated > 0.00001m)
                    return CapToTarget(allocated, target);
            }

            var total = 0m;
            foreach (var source in effectiveSources)
                total += await SourceValueAsync(context, source.SourceKind, source.SourceId, cancellationToken);
            return CapToTarget(total, target);
        }

        // The budget lookup runs only for goals with a positive id. A null result, meaning no
        // single linked category or a failure, falls through to the movement sum.
        if (goal.Id > 0)
        {
            var fromBudget = await ProgressFromLinkedBudgetCategoryAsync(context, userId, goal.Scope, goal.Id, cancellationToken);
            if (fromBudget is not null)
                return CapToTarget(fromBudget.Value, target);
        }

        var movementTotal = await MovementsSumAsync(context, userId, goal.Scope, goal.Id, cancellationToken);
        return CapToTarget(movementTotal, target);
    }

    /// <summary>
    /// Postęp celu z podpiętej kategorii budżetu: suma kwot bezwzględnych transakcji konta organizacji
    /// w tej kategorii w roku terminu celu, zaokrąglona.
    /// </summary>
    private async Task<decimal?> ProgressFromLinkedBudgetCategoryAsync(
        Persistence.BranotoDbContext context,
        int userId,
        string scope,
        int goalId,
        CancellationToken cancellationToken)
    {
        try
        {
            var categoryIds = await context.PfGoalBudgetPlans.AsNoTracking()
                .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId)
                .Select(row => row.CategoryId)
                .Distinct()
                .ToListAsync(cancellationToken);
            // Progress is read from a budget category only when exactly one distinct category is
            // linked. Zero or several categories give null.
            if (categoryIds.Count != 1)
                return null;

            // The year comes from the goal's due date. When the goal is missing or has no due
            // date, the current local year is used, taken from DateTime.Today and not from the
            // injected time provider.
            var year = await context.PortfolioGoals.AsNoTracking()
                .Where(goal => goal.Id == goalId)
                .Select(goal => goal.DueDate)
                .FirstOrDefaultAsync(cancellationToken) is { } due
                ? due.Year
                : DateTime.Today.Year;

            // The window is half-open, from 1 January of the year up to but not including 1
            // January of the next year.
            var from = new DateOnly(year, 1, 1);
            var to = new DateOnly(year + 1, 1, 1);
            var accountId = RequireAccountId();
            // Income, expense and transfer rows all count at their absolute value. For example,
            // amounts of -200 and 150 add up to 350.
            var spent = (await context.FinancialTransactions.AsNoTracking()
                .Where(txn =>
                    txn.OrganizationAccountId == accountId &&
                    txn.CategoryId == categoryIds[0] &&
                    (txn.Type == "INCOME" || txn.Type == "EXPENSE" || txn.Type == "TRANSFER") &&
                    txn.TransactionDate >= from &&
                    txn.TransactionDate < to)
                .Select(txn => txn.Amount)
                .ToListAsync(cancellationToken)).Sum(Math.Abs); // SQLite nie liczy ABS na kwotach decimal
            return Round(spent);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts each group one after another. The original total is kept next to the plan-currency
    /// total, and the groups are returned sorted by currency code, ignoring case.
    /// </summary>
    private async Task<List<GoalRealizedExpenseGroup>> ConvertExpenseGroupsToPlanAsync(
        List<GoalRealizedExpenseGroup> groups,
        string planCurrency,
        CancellationToken cancellationToken)
    {
        var plan = NormalizeCurrencyCode(planCurrency);
        var converted = new List<GoalRealizedExpenseGroup>(groups.Count);
        foreach (var group in groups)
        {
            var totalInPlan = await ConvertAmountToPlanAsync(group.Total, group.Currency, plan, cancellationToken);
            converted.Add(new GoalRealizedExpenseGroup(
                group.Currency,
                group.Total,
                totalInPlan,
                group.Items));
        }

        return converted
            .OrderBy(group => group.Currency, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task<decimal> ConvertAmountToPlanAsync(
        decimal amount,
        string fromCurrency,
        string planCurrency,
        CancellationToken cancellationToken)
    {
        var from = NormalizeCurrencyCode(fromCurrency);
        var plan = NormalizeCurrencyCode(planCurrency);
        // When the currencies match, no rate lookup happens and the amount is only rounded.
        if (from == plan)
            return Round(amount);

        try
        {
            // Uses the rate from the day before today's local date.
            var rateDate = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime).AddDays(-1);
            var converted = await _nbpRatesService.ConvertAmountAsync(amount, from, plan, rateDate, cancellationToken);
            return Round(converted.Amount);
        }
        catch (Exception)
        {
            // If the conversion fails, the unconverted amount is returned, rounded, as if it were
            // already in the plan currency.
            return Round(amount);
        }
    }

    private static string ResolvePlanCurrency(
        PortfolioGoal goal,
        List<PortfolioGoalSource> sources,
        IReadOnlyDictionary<string, string> sourceCurrencies)
    {
        // Takes the currency of the first source, primary first and then lowest id, that has a
        // non-blank entry. The lookup key has the form "kind:id", for example "ACCOUNT:7". When no
        // source matches, PLN is used.
        var effectiveSources = sources.Count > 0 ? sources : LegacySources(goal);
        foreach (var source in effectiveSources.OrderByDescending(source => source.IsPrimary).ThenBy(source => source.Id))
        {
            var key = $"{source.SourceKind}:{source.SourceId}";
            if (sourceCurrencies.TryGetValue(key, out var currency) && !string.IsNullOrWhiteSpace(currency))
                return NormalizeCurrencyCode(currency);
        }

        return "PLN";
    }

    private static string NormalizeCurrencyCode(string? currency)
    {
        // Null becomes PLN. Otherwise the code is trimmed and upper-cased, and anything that is
        // not three characters long falls back to PLN. For example, " eur " becomes "EUR" and
        // "EURO" becomes "PLN".
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        if (normalized.Length != 3)
            return "PLN";
        return normalized;
    }

    /// <summary>
    /// Wydatki z kategorii budżetu podpiętej pod cel, w roku terminu celu.
    /// </summary>
    private static async Task<List<FinancialTransaction>> RealizedExpenseRowsFromBudgetCategoryAsync(
        Persistence.BranotoDbContext context,
        int userId,
        long accountId,
        string scope,
        int goalId,
        DateOnly? dueDate,
        CancellationToken cancellationToken)
    {
        try
        {
            var categoryIds = await context.PfGoalBudgetPlans.AsNoTracking()
                .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId)
                .Select(row => row.CategoryId)
                .Distinct()
                .ToListAsync(cancellationToken);
            // Uses the same single-category rule as ProgressFromLinkedBudgetCategoryAsync. Zero or
            // several linked categories give an empty list.
            if (categoryIds.Count != 1)
                return [];

            // The year comes from the dueDate argument, or from the current local year when it is
            // null.
            var year = dueDate?.Year ?? DateTime.Today.Year;
            var from = new DateOnly(year, 1, 1);
            var to = new DateOnly(year + 1, 1, 1);
            // Unlike the progress sum, only EXPENSE rows are taken here. A row also matches when
            // it belongs to the user and not to the organization account. Rows are grouped by
            // currency, newest first within each currency.
            return await context.FinancialTransactions.AsNoTracking()
                .Where(txn =>
                    txn.Type == "EXPENSE" &&
                    txn.CategoryId == categoryIds[0] &&
                    txn.TransactionDate >= from &&
                    txn.TransactionDate < to &&
                    (txn.OrganizationAccountId == accountId || txn.UserId == userId))
                .OrderBy(txn => txn.Currency)
                .ThenByDescending(txn => txn.TransactionDate)
                .ThenByDescending(txn => txn.Id)
                .ToListAsync(cancellationToken);
        }
        catch
        {
            // Any failure gives an empty list, not an exception.
            return [];
        }
    }
}
