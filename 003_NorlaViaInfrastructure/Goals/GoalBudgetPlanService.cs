/*
 * Keeps month-by-month budget plans for a savings goal. It spreads the amount a goal still needs
 * over the months up to its deadline and stores one plan row per month and category. Each planned
 * amount is also added into the account's matching Budgets row as a delta. For goals backed by an
 * IKE, IKZE, IKZE_JDG or OIPE portfolio, the unused yearly contribution limit replaces the
 * target-minus-current gap, and the months run to December of the due year. The public operations
 * check that the plan table is reachable, resolve the user, scope and (where needed) account, and
 * open their own DbContext. Their helpers only change tracked entities, so the caller's
 * SaveChangesAsync and transaction decide what is persisted. A per-category SYSTEM or MANUAL mode
 * controls whether automatic rebalancing may overwrite amounts.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace NorlaVia.Infrastructure.Goals;

public sealed class GoalBudgetPlanService : IGoalBudgetPlanService
{
    /// <summary>
    /// Every public call creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    /// <summary>
    /// Used to confirm the goal is visible to the caller and, when creating a plan, to read its
    /// current amount.
    /// </summary>
    private readonly IGoalService goalService;
    /// <summary>
    /// Supplies the organization account whose budgets, categories, portfolios and transactions are
    /// read and changed.
    /// </summary>
    private readonly IAccountScope accountScope;
    /// <summary>
    /// Only read for the account's base currency, the fallback when neither the draft nor existing
    /// plan rows give one.
    /// </summary>
    private readonly IAccountContext accountContext;
    /// <summary>
    /// Only the listing path takes its user from here; write paths take the user returned by the
    /// edit authorization check.
    /// </summary>
    private readonly IUserSession userSession;
    /// <summary>
    /// Source of the UTC timestamps written to plan, mode and budget rows; the month series are
    /// built from DateTime.Today instead.
    /// </summary>
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// RequireEdit gates every write operation before any database work starts.
    /// </summary>
    private readonly IAuthorizationService authorization;

    public GoalBudgetPlanService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IGoalService goalService,
        IAccountScope accountScope,
        IAccountContext accountContext,
        IUserSession userSession,
        TimeProvider timeProvider,
        IAuthorizationService authorization)
    {
        this.dbContextFactory = dbContextFactory;
        this.goalService = goalService;
        this.accountScope = accountScope;
        this.accountContext = accountContext;
        this.userSession = userSession;
        this.timeProvider = timeProvider;
        this.authorization = authorization;
    }

    /// <summary>
    /// Returns false on any exception from the probe query, not only when the table is missing.
    /// Because it opens its own context, each public operation uses two contexts.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // Take(1) with CountAsync forces a real round trip against the plan table while
            // reading at most one row.
            _ = await context.PfGoalBudgetPlans.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Although it is a read, for contribution goals it first rebalances every SYSTEM-mode category
    /// and saves, so listing a plan can rewrite plan rows and budget amounts.
    /// </summary>
    public async Task<GoalBudgetPlanView> ListForGoalAsync(string scope, int goalId, CancellationToken cancellationToken = default)
    {
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));

        var user = EnsureSession();
        var accountId = RequireAccountId();
        scope = GoalScopes.Normalize(scope);

        // goalService must see the goal in this scope; its result is also returned unchanged
        // inside the view.
        var goal = await goalService.GetAsync(scope, goalId, cancellationToken)
            ?? throw new GoalValidationException("id", "Cel nie istnieje.");

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // FirstAsync throws if no row matches this user and scope, even though goalService already
        // accepted the goal.
        var portfolioGoal = await context.PortfolioGoals
            .AsNoTracking()
            .FirstAsync(item => item.Id == goalId && item.UserId == user.Id && item.Scope == scope, cancellationToken);

        // A null result means the goal is not a contribution goal, and no automatic rebalancing
        // happens here.
        var meta = await ContributionMetaAsync(context, accountId, portfolioGoal, cancellationToken);

        if (meta != null)
        {
            var categoryIds = await context.PfGoalBudgetPlans
                .AsNoTracking()
                .Where(row => row.UserId == user.Id && row.GoalScope == scope && row.GoalId == goalId)
                .Select(row => row.CategoryId)
                .Distinct()
                .ToListAsync(cancellationToken);

            // Categories whose mode is MANUAL are skipped, so hand-edited plans survive a listing.
            foreach (var categoryId in categoryIds)
            {
                if (await GetPlanModeAsync(context, user.Id, scope, goalId, categoryId, cancellationToken) == "SYSTEM")
                    await RebalanceInternalAsync(context, user.Id, accountId, scope, goalId, categoryId, portfolioGoal, meta, force: false, cancellationToken);
            }

            // One save covers all categories' rebalances and runs without an explicit transaction.
            await context.SaveChangesAsync(cancellationToken);
        }

        // Read again after the save so the items reflect any rebalanced amounts.
        var planRows = await context.PfGoalBudgetPlans
            .AsNoTracking()
            .Where(row => row.UserId == user.Id && row.GoalScope == scope && row.GoalId == goalId)
            .OrderBy(row => row.Year)
            .ThenBy(row => row.Month)
            .ThenBy(row => row.CategoryId)
            .ToListAsync(cancellationToken);

        var items = new List<GoalBudgetPlanItem>(planRows.Count);
        foreach (var row in planRows)
        {
            // Issues one spent-amount query per plan row.
            var spent = await SumSpentAsync(context, accountId, row.CategoryId, row.Year, row.Month, cancellationToken);
            // Left to spend is planned minus spent. An item counts as done once spent reaches 99%
            // of planned; for example, planned 500 is done at 495. Plans of zero or below always
            // count as done.
            items.Add(new GoalBudgetPlanItem(
                row.Id,
                row.CategoryId,
                row.Year,
                row.Month,
                Round(row.PlannedAmount),
                row.Currency,
                row.PaymentDate,
                row.PlanMode,
                spent,
                Round(row.PlannedAmount - spent),
                row.PlannedAmount > 0.00001m ? spent >= row.PlannedAmount * 0.99m : true));
        }

        // Only active categories that have a parent and belong to the current account are offered
        // as choices.
        var categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => category.OrganizationAccountId == accountId && category.IsActive && category.ParentId != null)
            .OrderBy(category => category.Kind)
            .ThenBy(category => category.Name)
            .Select(category => new GoalBudgetPlanCategoryOption(category.Id, category.Name, category.Kind))
            .ToListAsync(cancellationToken);

        GoalBudgetPlanMeta m;
        if (meta != null)
        {
            m = meta with {IsContributionGoal = true};
        }
        else
        {
            // Goals without contribution data get a meta with the flag false and every other field
            // null.
            m = new GoalBudgetPlanMeta(false, null, null, null, null, null, null, null, null);
        }

        return new GoalBudgetPlanView(items, m, categories, goal);
    }

    /// <summary>
    /// Validates the goal, category, due date, overwrite flag and resolve mode, in that order. It
    /// then builds the month series and the amount to spread, checks conflicts with other goals,
    /// and writes everything in one transaction. It returns the number of rows created by the
    /// spreading loop, which is 0 on the takeover path for contribution goals.
    /// </summary>
    public async Task<int> CreatePlanAsync(
        string scope, int goalId, GoalBudgetPlanCreateDraft draft, CancellationToken cancellationToken = default)
    {
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));

        // Edit rights are checked before any query; the authorized user scopes every lookup below.
        var authorizedEditor = authorization.RequireEdit();
        var user = authorizedEditor.User;
        var accountId = RequireAccountId();
        scope = GoalScopes.Normalize(scope);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var goal = await context.PortfolioGoals
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == goalId && item.UserId == user.Id && item.Scope == scope, cancellationToken)
            ?? throw new GoalValidationException("id", "Cel nie istnieje.");

        if (draft.CategoryId <= 0)
            throw new GoalValidationException("category_id", "Wymagana kategoria.");

        // The category only has to belong to the current account; it is not required to be active
        // or a subcategory.
        await EnsureCategoryOwnedAsync(context, accountId, draft.CategoryId, cancellationToken);

        // A due date is required even for contribution goals, because their tax year is taken from
        // it.
        if (goal.DueDate == null)
            throw new GoalValidationException("due_date", "Cel wymaga terminu realizacji.");

        // Any existing row for this goal, in any category, counts as an existing plan.
        var existing = await context.PfGoalBudgetPlans
            .AsNoTracking()
            .AnyAsync(row => row.UserId == user.Id && row.GoalScope == scope && row.GoalId == goalId, cancellationToken);

        if (existing && !draft.Overwrite)
            throw new GoalValidationException("overwrite", "Plan już istnieje — użyj nadpisania.");

        // Null, blank, "takeover" and "replace" are accepted, ignoring case and surrounding
        // spaces; anything else is rejected.
        var resolve = (draft.Resolve ?? string.Empty).Trim().ToLowerInvariant();
        if (resolve is not ("" or "takeover" or "replace"))
            throw new GoalValidationException("resolve", "Niepoprawny tryb rozwiązania konfliktu.");

        var goalDetail = await goalService.GetAsync(scope, goalId, cancellationToken);
        var meta = await ContributionMetaAsync(context, accountId, goal, cancellationToken);
        // Days outside 1–28 become null here, and PaymentDate later turns null into day 10.
        var paymentDay = NormalizePaymentDay(draft.PaymentDay);

        IReadOnlyList<(int Year, int Month)> series;
        decimal remaining;

        if (meta != null)
        {
            // Contribution goals run from the current month to December of the tax year and spread
            // the unused limit. If that year has already passed, the series is empty and the call
            // ends with 0 rows and no error.
            series = BuildMonthSeriesFromNowTo(meta.TaxYear!.Value, meta.EndMonth ?? 12);
            remaining = meta.Remaining ?? 0m;
        }
        else
        {
            // Runs from the current month through the due month inclusive; it is empty only when
            // the due month has already passed.
            series = BuildMonthSeriesToDue(goal.DueDate.Value);
            if (series.Count == 0)
                throw new GoalValidationException("due_date", "Termin celu jest w przeszłości lub niepoprawny.");

            // For example, target 12000 with 3000 saved leaves 9000; over 9 months that gives 1000
            // per month.
            var current = goalDetail?.CurrentAmount ?? goal.CurrentAmount;
            remaining = Math.Max(0m, goal.TargetAmount - current);
        }

        // Conflicts are plan rows of other goals in the same category that fall in any month of
        // the series.
        var conflicts = await FindConflictsAsync(context, user.Id, draft.CategoryId, series, scope, goalId, cancellationToken);
        // Without a resolve mode the caller gets the conflict list and nothing is written;
        // takeover or replace lets the call proceed.
        if (conflicts.Count > 0 && resolve == string.Empty)
            throw new GoalBudgetPlanConflictException(conflicts);

        var monthsCount = series.Count;
        // A positive MonthlyAmount from the draft wins; otherwise remaining is divided evenly,
        // unrounded. A null MonthlyAmount fails the > 0 test.
        var monthly = draft.MonthlyAmount > 0m ? draft.MonthlyAmount.Value : monthsCount > 0 ? remaining / monthsCount : 0m;
        var currency = NormalizeCurrency(draft.Currency ?? BaseCurrency());
        var now = timeProvider.GetUtcNow().UtcDateTime;

        var created = 0;
        // Takeover, replace, overwrite, new rows and budget deltas commit together; any exception
        // rolls all of them back.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            if (resolve == "takeover")
            {
                // Reassigns the conflicting rows to this goal without touching budgets, since
                // their amounts already sit in the same category's budgets.
                await ResolveTakeoverAsync(context, user.Id, scope, goalId, draft.CategoryId, conflicts, now, cancellationToken);
                if (meta != null)
                {
                    // Saving first lets RebalanceInternalAsync's database query find the
                    // reassigned rows under this goal's id; the forced rebalance then rewrites
                    // every month, and no rows are created by the loop.
                    await context.SaveChangesAsync(cancellationToken);
                    await RebalanceInternalAsync(context, user.Id, accountId, scope, goalId, draft.CategoryId, goal, meta, force: true, cancellationToken);
                    await context.SaveChangesAsync(cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    return 0;
                }
            }

            if (resolve == "replace")
                await ResolveReplaceAsync(context, user.Id, accountId, draft.CategoryId, conflicts, cancellationToken);

            if (existing && draft.Overwrite)
            {
                // Subtracts every existing plan amount of this goal, across all categories, from
                // the budgets before the rows are deleted.
                await RemovePlanFromBudgetsAsync(context, user.Id, accountId, scope, goalId, cancellationToken);
                var rows = await context.PfGoalBudgetPlans
                    .Where(row => row.UserId == user.Id && row.GoalScope == scope && row.GoalId == goalId)
                    .ToListAsync(cancellationToken);
                context.PfGoalBudgetPlans.RemoveRange(rows);
            }

            // Each month takes min(monthly, left) and the last month takes everything left. For
            // example, 1000 over 3 months gives 333.33, 333.33 and 333.34. A larger explicit
            // monthly amount ends the loop early once nothing is left.
            var left = Round(remaining);
            for (var idx = 0; idx < series.Count; idx++)
            {
                if (left <= 0.000001m)
                    break;

                var (year, month) = series[idx];
                // Local includes rows reassigned by takeover but not yet saved, and excludes rows
                // marked for deletion by the overwrite, so only taken-over months are found here.
                var takenOver = context.PfGoalBudgetPlans.Local
                    .Where(row => row.GoalScope == scope && row.GoalId == goalId && row.Year == year && row.Month == month)
                    .ToList();
                if (takenOver.Count > 0)
                {
                    // Miesiąc przejęty od innego celu: jego kwota wchodzi do planu.
                    left = Round(Math.Max(0m, left - takenOver.Sum(row => row.PlannedAmount)));
                    // No new row and no budget delta for this month, because the taken-over rows
                    // already carry their budget amounts.
                    continue;
                }

                var amount = idx == series.Count - 1 ? left : Math.Min(monthly, left);
                amount = Round(Math.Max(0m, amount));
                // Months whose rounded amount is zero get no row.
                if (amount < 0.000001m)
                    continue;

                var payment = PaymentDate(year, month, paymentDay);
                context.PfGoalBudgetPlans.Add(new PfGoalBudgetPlan
                {
                    UserId = user.Id,
                    GoalScope = scope,
                    GoalId = goalId,
                    CategoryId = draft.CategoryId,
                    Year = year,
                    Month = month,
                    PlannedAmount = amount,
                    Currency = currency,
                    PaymentDate = payment,
                    PlanMode = "SYSTEM",
                    CreatedAt = now,
                    UpdatedAt = now,
                });

                // Raises the month's budget for this category by the new amount, creating the
                // budget row if none exists.
                await ApplyBudgetDeltaAsync(context, user.Id, accountId, draft.CategoryId, year, month, amount, currency, payment, now, cancellationToken);
                left = Round(Math.Max(0m, left - amount));
                created++;
            }

            // Contribution goals are saved and then rebalanced with force, so the even split
            // replaces any explicit MonthlyAmount used above.
            if (meta != null)
            {
                await context.SaveChangesAsync(cancellationToken);
                await RebalanceInternalAsync(context, user.Id, accountId, scope, goalId, draft.CategoryId, goal, meta, force: true, cancellationToken);
            }

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // Counts only rows added by the loop, not those added by the rebalance.
        return created;
    }

    /// <summary>
    /// Sets one month's amount and shifts that month's budget by the difference; for example, 400
    /// changed to 550 adds 150. It then switches the whole category to MANUAL so automatic
    /// rebalancing leaves it alone.
    /// </summary>
    public async Task UpdateItemAsync(string scope, int goalId, long itemId, decimal plannedAmount, CancellationToken cancellationToken = default)
    {
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));

        var authorizedEditor = authorization.RequireEdit();
        var user = authorizedEditor.User;
        var accountId = RequireAccountId();
        scope = GoalScopes.Normalize(scope);

        // Zero is allowed; only negative amounts are rejected.
        if (plannedAmount < 0)
            throw new GoalValidationException("planned_amount", "Niepoprawna kwota planu.");

        if (await goalService.GetAsync(scope, goalId, cancellationToken) == null)
            throw new GoalValidationException("id", "Cel nie istnieje.");

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The item must belong to this user, scope and goal, so an id from another goal is
        // reported as not found.
        var row = await context.PfGoalBudgetPlans
            .FirstOrDefaultAsync(item => item.Id == itemId && item.UserId == user.Id && item.GoalScope == scope && item.GoalId == goalId, cancellationToken)
            ?? throw new GoalValidationException("id", "Nie znaleziono pozycji planu.");

        var prevAmount = row.PlannedAmount;
        // Taken from the stored amount before the row is changed below.
        var delta = plannedAmount - prevAmount;
        var now = timeProvider.GetUtcNow().UtcDateTime;

        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            row.PlannedAmount = Round(plannedAmount);
            row.PlanMode = "MANUAL";
            row.EditedAt = now;
            row.EditedBy = user.Id;
            row.UpdatedAt = now;

            // Marks every row of the category and its mode record as MANUAL, stamping this user
            // and time on all of them, not only on the edited row.
            await SetPlanModeInternalAsync(context, user.Id, scope, goalId, row.CategoryId, "MANUAL", now, cancellationToken);
            await ApplyBudgetDeltaAsync(context, user.Id, accountId, row.CategoryId, row.Year, row.Month, delta, row.Currency, row.PaymentDate, now, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Null or unrecognized modes fall back to SYSTEM. Switching to SYSTEM clears the edit stamps
    /// but does not rebalance; amounts change only on the next rebalance.
    /// </summary>
    public async Task SetModeAsync(string scope, int goalId, int categoryId, string mode, CancellationToken cancellationToken = default)
    {
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));

        var authorizedEditor = authorization.RequireEdit();
        var user = authorizedEditor.User;
        scope = GoalScopes.Normalize(scope);
        var normalizedMode = (mode ?? "SYSTEM").Trim().ToUpperInvariant();
        if (normalizedMode is not ("SYSTEM" or "MANUAL"))
            normalizedMode = "SYSTEM";

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = timeProvider.GetUtcNow().UtcDateTime;
        await SetPlanModeInternalAsync(context, user.Id, scope, goalId, categoryId, normalizedMode, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Forces a rebalance even for a MANUAL category and leaves it in SYSTEM mode. For goals
    /// without contribution data nothing changes, but the save still runs.
    /// </summary>
    public async Task RebalanceAsync(string scope, int goalId, int categoryId, CancellationToken cancellationToken = default)
    {
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));

        var authorizedEditor = authorization.RequireEdit();
        var user = authorizedEditor.User;
        var accountId = RequireAccountId();
        scope = GoalScopes.Normalize(scope);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var goal = await context.PortfolioGoals
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == goalId && item.UserId == user.Id && item.Scope == scope, cancellationToken)
            ?? throw new GoalValidationException("id", "Cel nie istnieje.");

        var meta = await ContributionMetaAsync(context, accountId, goal, cancellationToken);
        await RebalanceInternalAsync(context, user.Id, accountId, scope, goalId, categoryId, goal, meta, force: true, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Spreads the unused contribution limit evenly over the months from now to the end month.
    /// Existing rows are adjusted by the difference and missing months are added, with budgets
    /// moved by the same deltas. Rows outside the series, such as past months, are untouched.
    /// Changes are tracked only; the caller saves.
    /// </summary>
    private async Task RebalanceInternalAsync(
        BranotoDbContext context,
        int userId,
        long accountId,
        string scope,
        int goalId,
        int categoryId,
        PortfolioGoal goal,
        GoalBudgetPlanMeta? meta,
        bool force,
        CancellationToken cancellationToken)
    {
        var mode = await GetPlanModeAsync(context, userId, scope, goalId, categoryId, cancellationToken);
        // Without force, only SYSTEM-mode categories are recalculated.
        if (!force && mode != "SYSTEM")
            return;

        // Callers may pass null; the metadata is then computed here.
        meta ??= await ContributionMetaAsync(context, accountId, goal, cancellationToken);

        if (meta == null || meta.TaxYear == null || meta.Remaining == null)
            return;

        var series = BuildMonthSeriesFromNowTo(meta.TaxYear.Value, meta.EndMonth ?? 12);
        if (series.Count == 0)
            return;

        var remaining = meta.Remaining.Value;
        // For example, 7000 over 3 months gives a base of 2333.33, and the last month receives
        // 2333.34.
        var baseAmount = Round(remaining / series.Count);

        var rows = await context.PfGoalBudgetPlans
            .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId && row.CategoryId == categoryId)
            .ToListAsync(cancellationToken);

        // Keys use the same "YYYY-MM" form as the loop below. ToDictionary throws if two rows
        // share a month in this category.
        var rowMap = rows.ToDictionary(row => $"{row.Year:D4}-{row.Month:D2}");
        // Currency and payment day come from the first existing row that has one; with no rows,
        // the base currency and day 10 apply.
        var currency = rows.Select(row => row.Currency).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? BaseCurrency();
        var planPaymentDay = rows.Select(row => row.PaymentDate?.Day).FirstOrDefault(day => day is not null);
        var now = timeProvider.GetUtcNow().UtcDateTime;

        var left = Round(remaining);
        for (var idx = 0; idx < series.Count; idx++)
        {
            var (year, month) = series[idx];
            var key = $"{year:D4}-{month:D2}";
            // Unlike the creation loop there is no early break: once left reaches zero, later
            // months get 0 and existing rows there are lowered with a negative delta.
            var newAmount = idx == series.Count - 1 ? left : Math.Min(baseAmount, left);
            newAmount = Round(Math.Max(0m, newAmount));
            left = Round(Math.Max(0m, left - newAmount));

            var paymentDate = PaymentDate(year, month, planPaymentDay);

            if (rowMap.TryGetValue(key, out var existing))
            {
                // An existing row keeps its own payment date; the plan-wide day only applies to
                // new rows.
                if (existing.PaymentDate is DateOnly keptPaymentDate)
                    paymentDate = keptPaymentDate;

                var delta = newAmount - existing.PlannedAmount;
                if (Math.Abs(delta) > 0.000001m)
                    await ApplyBudgetDeltaAsync(context, userId, accountId, categoryId, year, month, delta, currency, paymentDate, now, cancellationToken);

                existing.PlannedAmount = newAmount;
                existing.Currency = currency;
                existing.PaymentDate = paymentDate;
                existing.PlanMode = "SYSTEM";
                existing.UpdatedAt = now;
            }
            else
            {
                context.PfGoalBudgetPlans.Add(new PfGoalBudgetPlan
                {
                    UserId = userId,
                    GoalScope = scope,
                    GoalId = goalId,
                    CategoryId = categoryId,
                    Year = year,
                    Month = month,
                    PlannedAmount = newAmount,
                    Currency = currency,
                    PaymentDate = paymentDate,
                    PlanMode = "SYSTEM",
                    CreatedAt = now,
                    UpdatedAt = now,
                });

                // Rows of amount zero are still added; ApplyBudgetDeltaAsync ignores zero deltas.
                await ApplyBudgetDeltaAsync(context, userId, accountId, categoryId, year, month, newAmount, currency, paymentDate, now, cancellationToken);
            }
        }

        // Ends in SYSTEM mode, which clears the edit stamps even when a forced rebalance overrode
        // MANUAL.
        await SetPlanModeInternalAsync(context, userId, scope, goalId, categoryId, "SYSTEM", now, cancellationToken);
    }

    /// <summary>
    /// Returns null unless the goal's source is a positive PORTFOLIO id. That portfolio must be in
    /// this account with a recognized type, the goal must have a due date, and a limit row for that
    /// year must give a positive limit. Otherwise the unused limit is the limit minus TRANSFER
    /// transactions into every portfolio of the same type during the tax year. For example, limit
    /// 23000 with 8000 transferred leaves 15000; transfers above the limit clamp it to 0.
    /// </summary>
    private static async Task<GoalBudgetPlanMeta?> ContributionMetaAsync(BranotoDbContext context, long accountId, PortfolioGoal goal, CancellationToken cancellationToken)
    {
        if (!string.Equals(goal.SourceKind, "PORTFOLIO", StringComparison.OrdinalIgnoreCase))
            return null;

        if (goal.SourceId == null || goal.SourceId.Value <= 0)
            return null;

        var portfolioId = goal.SourceId.Value;
        // A portfolio outside this account yields an empty type, which maps to no limit key.
        var portfolioType = (await context.InvestPortfolios
            .AsNoTracking()
            .Where(portfolio => portfolio.Id == portfolioId && portfolio.OrganizationAccountId == accountId)
            .Select(portfolio => portfolio.AccountType)
            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty)
            .Trim()
            .ToUpperInvariant();

        // Both spellings of the JDG type map to one limit key.
        var limitKey = portfolioType switch
        {
            "IKE" => "IKE",
            "IKZE" => "IKZE",
            "IKZE-JDG" => "IKZE_JDG",
            "IKZE_JDG" => "IKZE_JDG",
            "OIPE" => "OIPE",
            _ => null,
        };

        if (limitKey == null || goal.DueDate == null)
            return null;

        var taxYear = goal.DueDate.Value.Year;
        // Limit rows are global per tax year, not per account.
        var limitRow = await context.GlobalContributionLimits
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.TaxYear == taxYear, cancellationToken);
        if (limitRow == null)
            return null;

        var limitAmount = limitKey switch
        {
            "IKE" => limitRow.IkeLimit,
            "IKZE" => limitRow.IkzeLimit,
            "IKZE_JDG" => limitRow.IkzeJdgLimit,
            "OIPE" => limitRow.OipeLimit,
            _ => (decimal?)null,
        };
        if (limitAmount is null or <= 0m)
            return null;

        // Half-open range: the whole tax year, ending before January 1 of the next.
        var from = new DateOnly(taxYear, 1, 1);
        var to = new DateOnly(taxYear + 1, 1, 1);
        var portfolioIds = await context.InvestPortfolios
            .AsNoTracking()
            .Where(portfolio => portfolio.OrganizationAccountId == accountId)
            .Select(portfolio => new {portfolio.Id, portfolio.AccountType})
            .ToListAsync(cancellationToken);
        // Types are compared with the trimmed, upper-cased value as read, ignoring case, so
        // portfolios stored under the other JDG spelling are not included.
        var typedIds = portfolioIds
            .Where(portfolio => string.Equals(portfolio.AccountType, portfolioType, StringComparison.OrdinalIgnoreCase))
            .Select(portfolio => portfolio.Id)
            .ToList();

        // DestinationAmount is preferred over Amount; an empty set sums to null and becomes 0.
        var contribTotal = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn =>
                txn.OrganizationAccountId == accountId
                && txn.Type == "TRANSFER"
                && txn.DestinationPortfolioId != null
                && typedIds.Contains(txn.DestinationPortfolioId.Value)
                && txn.TransactionDate >= from
                && txn.TransactionDate < to)
            .SumAsync(txn => (decimal?)(txn.DestinationAmount ?? txn.Amount), cancellationToken) ?? 0m;

        var remaining = Math.Max(0m, limitAmount.Value - contribTotal);
        // The end month is always 12, so contribution plans run to December of the tax year.
        return new GoalBudgetPlanMeta(
            true,
            taxYear,
            portfolioId,
            portfolioType,
            limitKey,
            limitAmount.Value,
            contribTotal,
            remaining,
            12);
    }

    /// <summary>
    /// Any MANUAL plan row makes the category MANUAL. Otherwise the stored mode record decides; a
    /// missing record or an unknown value means SYSTEM.
    /// </summary>
    private static async Task<string> GetPlanModeAsync(BranotoDbContext context, int userId, string scope, int goalId, int categoryId, CancellationToken cancellationToken)
    {
        var modes = await context.PfGoalBudgetPlans
            .AsNoTracking()
            .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId && row.CategoryId == categoryId)
            .Select(row => row.PlanMode)
            .ToListAsync(cancellationToken);

        if (modes.Any(mode => string.Equals(mode, "MANUAL", StringComparison.OrdinalIgnoreCase)))
            return "MANUAL";

        var mode = await context.PfGoalBudgetPlanModes
            .AsNoTracking()
            .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId && row.CategoryId == categoryId)
            .Select(row => row.PlanMode)
            .FirstOrDefaultAsync(cancellationToken);

        mode = (mode ?? "SYSTEM").Trim().ToUpperInvariant();
        return mode is "SYSTEM" or "MANUAL" ? mode : "SYSTEM";
    }

    /// <summary>
    /// Writes the mode to every saved plan row of the category and inserts or updates the
    /// category's mode record; nothing is saved here.
    /// </summary>
    private static async Task SetPlanModeInternalAsync(BranotoDbContext context, int userId, string scope, int goalId, int categoryId, string mode, DateTime now, CancellationToken cancellationToken)
    {
        var rows = await context.PfGoalBudgetPlans
            .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId && row.CategoryId == categoryId)
            .ToListAsync(cancellationToken);

        foreach (var row in rows)
        {
            row.PlanMode = mode;
            // Only MANUAL records who edited and when; SYSTEM clears both fields.
            row.EditedAt = mode == "MANUAL" ? now : null;
            row.EditedBy = mode == "MANUAL" ? userId : null;
            row.UpdatedAt = now;
        }

        var meta = await context.PfGoalBudgetPlanModes
            .FirstOrDefaultAsync(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId && row.CategoryId == categoryId, cancellationToken);
        if (meta != null)
        {
            meta.PlanMode = mode;
            meta.EditedAt = mode == "MANUAL" ? now : null;
            meta.EditedBy = mode == "MANUAL" ? userId : null;
            meta.UpdatedAt = now;
        }
        else
        {
            context.PfGoalBudgetPlanModes.Add(new PfGoalBudgetPlanMode
            {
                UserId = userId,
                GoalScope = scope,
                GoalId = goalId,
                CategoryId = categoryId,
                PlanMode = mode,
                EditedAt = mode == "MANUAL" ? now : null,
                EditedBy = mode == "MANUAL" ? userId : null,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
    }

    /// <summary>
    /// Adds a signed delta to the Budgets row for the account, month and category. The result is
    /// floored at 0 and kept to 6 decimals; for example, a 300 budget with delta -500 becomes 0.
    /// Near-zero deltas are ignored. A negative delta with no budget row is dropped, and a positive
    /// one creates the row.
    /// </summary>
    private static async Task ApplyBudgetDeltaAsync(BranotoDbContext context, int userId, long accountId, int categoryId, int year, int month, decimal delta, string currency, DateOnly? paymentDate, DateTime now, CancellationToken cancellationToken)
    {
        if (Math.Abs(delta) < 0.0000001m)
            return;

        var budget = await context.Budgets.FirstOrDefaultAsync(
            row => row.OrganizationAccountId == accountId
                && row.Year == year
                && row.Month == month
                && row.CategoryId == categoryId,
            cancellationToken);

        if (budget != null)
        {
            budget.Amount = Round6(Math.Max(0m, budget.Amount + delta));
            // An existing payment date is kept; the plan's date only fills an empty one, while
            // currency is always overwritten.
            budget.PaymentDate ??= paymentDate;
            budget.Currency = currency;
            budget.UpdatedAt = now;
            return;
        }

        if (delta <= 0)
            return;

        context.Budgets.Add(new Budget
        {
            OrganizationAccountId = accountId,
            UserId = userId,
            Year = year,
            Month = month,
            CategoryId = categoryId,
            Amount = Round6(delta),
            Currency = currency,
            PaymentDate = paymentDate,
            CreatedAt = now,
            UpdatedAt = now,
        });
    }

    /// <summary>
    /// Sums the stored Amount of INCOME and EXPENSE transactions in the category for one calendar
    /// month, without adjusting signs.
    /// </summary>
    private static async Task<decimal> SumSpentAsync(BranotoDbContext context, long accountId, int categoryId, int year, int month, CancellationToken cancellationToken)
    {
        var from = new DateOnly(year, month, 1);
        // December rolls over to January 1 of the next year, keeping the range half-open.
        var to = month == 12 ? new DateOnly(year + 1, 1, 1) : new DateOnly(year, month + 1, 1);

        return await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn =>
                txn.OrganizationAccountId == accountId
                && txn.CategoryId == categoryId
                && (txn.Type == "INCOME" || txn.Type == "EXPENSE")
                && txn.TransactionDate >= from
                && txn.TransactionDate < to)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;
    }

    /// <summary>
    /// Lists months from the local current month through the due month. For example, current month
    /// 11 and due month 2 of the next year gives 11, 12, 1, 2. The count check after each add stops
    /// the loop at 601 entries.
    /// </summary>
    private static List<(int Year, int Month)> BuildMonthSeriesToDue(DateOnly dueDate)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var year = today.Year;
        var month = today.Month;
        var series = new List<(int Year, int Month)>();

        while (year < dueDate.Year || (year == dueDate.Year && month <= dueDate.Month))
        {
            series.Add((year, month));
            month++;
            if (month > 12)
            {
                month = 1;
                year++;
            }

            if (series.Count > 600)
                break;
        }

        return series;
    }

    /// <summary>
    /// Returns nothing once the current month is past the end month of the tax year; otherwise the
    /// loop is bounded by that year.
    /// </summary>
    private static List<(int Year, int Month)> BuildMonthSeriesFromNowTo(int taxYear, int endMonth)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var nowYear = today.Year;
        var nowMonth = today.Month;

        if (nowYear > taxYear || (nowYear == taxYear && nowMonth > endMonth))
            return new List<(int Year, int Month)>();

        var series = new List<(int Year, int Month)>();
        var year = nowYear;
        var month = nowMonth;
        while (year < taxYear || (year == taxYear && month <= endMonth))
        {
            series.Add((year, month));
            month++;
            if (month > 12)
            {
                month = 1;
                year++;
            }
        }

        return series;
    }

    /// <summary>
    /// Day 10 is the default, and days outside 1–28 also fall back to it; the cap at 28 makes the
    /// date valid in every month, including February.
    /// </summary>
    private static DateOnly PaymentDate(int year, int month, int? paymentDay)
    {
        var day = paymentDay ?? 10;
        if (day is < 1 or > 28)
            day = 10;
        return new DateOnly(year, month, day);
    }

    /// <summary>
    /// Out-of-range or missing days become null so PaymentDate applies its default.
    /// </summary>
    private static int? NormalizePaymentDay(int? value)
    {
        if (value is null or < 1 or > 28)
            return null;
        return value;
    }

    /// <summary>
    /// Loads this user's rows in the category that belong to other goals and keeps those inside the
    /// series. It groups them by goal, giving sorted "YYYY-MM" months, the goal name (or "Cel #"
    /// plus id) and the rounded total. The takeover and replace steps later match rows by these
    /// month strings.
    /// </summary>
    private static async Task<IReadOnlyList<GoalBudgetPlanConflict>> FindConflictsAsync(
        BranotoDbContext context,
        int userId,
        int categoryId,
        IReadOnlyList<(int Year, int Month)> series,
        string scope,
        int goalId,
        CancellationToken cancellationToken)
    {
        if (series.Count == 0)
            return Array.Empty<GoalBudgetPlanConflict>();

        var rows = await context.PfGoalBudgetPlans
            .AsNoTracking()
            .Where(row => row.UserId == userId && row.CategoryId == categoryId && (row.GoalScope != scope || row.GoalId != goalId))
            .ToListAsync(cancellationToken);

        var hits = rows
            .Where(row => series.Any(ym => ym.Year == row.Year && ym.Month == row.Month))
            .ToList();

        if (hits.Count == 0)
            return Array.Empty<GoalBudgetPlanConflict>();

        var conflicts = new List<GoalBudgetPlanConflict>();
        foreach (var group in hits.GroupBy(row => (row.GoalScope, row.GoalId)))
        {
            var months = hits
                .Where(row => row.GoalScope == group.Key.GoalScope && row.GoalId == group.Key.GoalId)
                .Select(row => $"{row.Year:D4}-{row.Month:D2}")
                .Distinct()
                .OrderBy(value => value)
                .ToList();

            var title = await context.PortfolioGoals
                .AsNoTracking()
                .Where(goal => goal.UserId == userId && goal.Scope == group.Key.GoalScope && goal.Id == group.Key.GoalId)
                .Select(goal => goal.Name)
                .FirstOrDefaultAsync(cancellationToken)
                ?? $"Cel #{group.Key.GoalId}";

            conflicts.Add(new GoalBudgetPlanConflict(
                group.Key.GoalScope,
                group.Key.GoalId,
                title,
                months,
                Round(group.Sum(row => row.PlannedAmount))));
        }

        return conflicts;
    }

    /// <summary>
    /// Moves matching rows of each conflicting goal onto this goal in the same category, leaving
    /// amounts and budgets as they are; the caller saves.
    /// </summary>
    private static async Task ResolveTakeoverAsync(
        BranotoDbContext context,
        int userId,
        string scope,
        int goalId,
        int categoryId,
        IReadOnlyList<GoalBudgetPlanConflict> conflicts,
        DateTime now,
        CancellationToken cancellationToken)
    {
        foreach (var conflict in conflicts)
        {
            var hits = await context.PfGoalBudgetPlans
                .Where(row => row.UserId == userId
                    && row.GoalScope == conflict.GoalScope
                    && row.GoalId == conflict.GoalId
                    && row.CategoryId == categoryId)
                .ToListAsync(cancellationToken);

            foreach (var row in hits.Where(row => conflict.Months.Contains($"{row.Year:D4}-{row.Month:D2}")))
            {
                row.GoalScope = scope;
                row.GoalId = goalId;
                row.UpdatedAt = now;
            }
        }
    }

    /// <summary>
    /// Deletes the matching rows of each conflicting goal and subtracts their amounts from the
    /// month budgets; the caller saves.
    /// </summary>
    private async Task ResolveReplaceAsync(
        BranotoDbContext context,
        int userId,
        long accountId,
        int categoryId,
        IReadOnlyList<GoalBudgetPlanConflict> conflicts,
        CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        foreach (var conflict in conflicts)
        {
            var hits = await context.PfGoalBudgetPlans
                .Where(row => row.UserId == userId
                    && row.GoalScope == conflict.GoalScope
                    && row.GoalId == conflict.GoalId
                    && row.CategoryId == categoryId)
                .ToListAsync(cancellationToken);

            foreach (var row in hits.Where(row => conflict.Months.Contains($"{row.Year:D4}-{row.Month:D2}")))
            {
                await ApplyBudgetDeltaAsync(context, userId, accountId, categoryId, row.Year, row.Month, -row.PlannedAmount, row.Currency, row.PaymentDate, now, cancellationToken);
                context.PfGoalBudgetPlans.Remove(row);
            }
        }
    }

    /// <summary>
    /// Subtracts all of this goal's saved plan amounts from the budgets across every category; the
    /// rows themselves are deleted by the caller.
    /// </summary>
    private static async Task RemovePlanFromBudgetsAsync(
        BranotoDbContext context,
        int userId,
        long accountId,
        string scope,
        int goalId,
        CancellationToken cancellationToken)
    {
        var rows = await context.PfGoalBudgetPlans
            .Where(row => row.UserId == userId && row.GoalScope == scope && row.GoalId == goalId)
            .ToListAsync(cancellationToken);

        // Budget timestamps here come from the system clock, not from timeProvider.
        var now = DateTime.UtcNow;
        foreach (var row in rows)
            await ApplyBudgetDeltaAsync(context, userId, accountId, row.CategoryId, row.Year, row.Month, -row.PlannedAmount, row.Currency, row.PaymentDate, now, cancellationToken);
    }

    /// <summary>
    /// Throws when the category id does not belong to the current account.
    /// </summary>
    private static async Task EnsureCategoryOwnedAsync(BranotoDbContext context, long accountId, int categoryId, CancellationToken cancellationToken)
    {
        var ok = await context.FinancialCategories
            .AsNoTracking()
            .AnyAsync(category => category.Id == categoryId && category.OrganizationAccountId == accountId, cancellationToken);
        if (!ok)
            throw new GoalValidationException("category_id", "Nie znaleziono kategorii.");
    }

    private static void EnsureSchemaReady(bool ready)
    {
        if (!ready)
            throw new GoalValidationException("schema", "Brak tabel planów budżetowych celów (pf_goal_budget_plans).");
    }

    /// <summary>
    /// Falls back to PLN when the account context has no current account.
    /// </summary>
    private string BaseCurrency()
    {
        return accountContext.Current?.BaseCurrency ?? "PLN";
    }

    /// <summary>
    /// Any value that is not three characters after trimming becomes PLN; the characters themselves
    /// are not checked.
    /// </summary>
    private static string NormalizeCurrency(string currency)
    {
        var trimmed = (currency ?? "PLN").Trim().ToUpperInvariant();
        return trimmed.Length == 3 ? trimmed : "PLN";
    }

    /// <summary>
    /// Throws when no user is signed in; only the listing path relies on it.
    /// </summary>
    private AuthenticatedUser EnsureSession()
    {
        return userSession.CurrentUser ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");
    }

    /// <summary>
    /// Every path that touches budgets, categories or portfolios needs the current account and
    /// throws without one.
    /// </summary>
    private long RequireAccountId()
    {
        return accountScope.CurrentAccountId ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");
    }

    /// <summary>
    /// Rounds half away from zero: 0.125 becomes 0.13, where banker's rounding would give 0.12.
    /// </summary>
    private static decimal Round(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Budget amounts keep 6 decimals, finer than the 2 used for plan amounts.
    /// </summary>
    private static decimal Round6(decimal value)
    {
        return Math.Round(value, 6, MidpointRounding.AwayFromZero);
    }
}
