/*
 * Helpers for the goal service that turn stored data into goal metrics and check goal drafts
 * before saving. Realized expenses are grouped per currency and compared with a target, and
 * achieved dedicated goals get coverage by sharing the value of their account and portfolio
 * sources in priority order. Monthly pace, required monthly amounts, movement sums and movement
 * counts read either the strategic or the regular movement table, depending on the scope string.
 * ValidateDraftAsync normalizes the draft's fields and sources, then checks that the sources
 * exist, then that they share one currency.
 */
using System.Threading;
using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

/// <summary>
/// Cele WLD/WLN oraz portfel docelowy celów oszczędnościowych: CRUD, ślad cash-flow, źródła.
/// </summary>
public sealed partial class GoalService : IGoalService
{
    // Grupuje wydatki celu WYŁĄCZNIE po walucie — PLN↔USD nigdy nie
    // idzie przez tę samą sumę (brak kursu FX).
    private static List<GoalRealizedExpenseGroup> GroupExpenseRowsByCurrency(
        IEnumerable<FinancialTransaction> rows,
        Dictionary<long, string> accountNames)
    {
        // Each currency code maps to a running sum and its item list, and lookups ignore case. The
        // tuple is a value type, so every change to the sum has to be written back into the
        // dictionary.
        var groups = new Dictionary<string, (decimal Sum, List<GoalRealizedExpenseItem> Items)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            var currency = NormalizeCurrencyCode(row.Currency);
            var payee = (row.Payee ?? string.Empty).Trim();
            var description = (row.Description ?? string.Empty).Trim();
            // The label joins payee and description with " - " when both are present, for example
            // "Shop - Bread". It uses whichever one is non-empty, and falls back to "Wydatek #"
            // plus the row id when both are blank.
            var label = !string.IsNullOrEmpty(payee) && !string.IsNullOrEmpty(description)
                ? $"{payee} - {description}"
                : !string.IsNullOrEmpty(payee) ? payee
                : !string.IsNullOrEmpty(description) ? description
                : $"Wydatek #{row.Id}";
            // The account name is used only when the row has an account id, the id is in the
            // lookup, and the name isn't blank; otherwise a dash is shown.
            var sourceAccount = row.FinancialAccountId is { } accountId && accountNames.TryGetValue(accountId, out var accNm)
                && !string.IsNullOrWhiteSpace(accNm)
                ? accNm.Trim()
                : "—";

            if (!groups.TryGetValue(currency, out var bucket))
            {
                // The new bucket's list is shared by reference, so items added through
                // bucket.Items land in the list stored in the dictionary.
                bucket = (0m, []);
                groups[currency] = bucket;
            }

            // The absolute value makes outflows stored as negative amounts count as positive
            // spending, so -120.50 adds 120.50 to the group.
            var amount = Math.Abs(row.Amount);
            bucket.Items.Add(new GoalRealizedExpenseItem(
                row.Id,
                row.TransactionDate,
                Round(amount),
                currency,
                label,
                sourceAccount));
            // The bucket is a copy of the tuple, so without this write-back the group sum would
            // stay at zero. The item list is the same object and needs no write-back.
            groups[currency] = (bucket.Sum + amount, bucket.Items);
        }

        // Groups are ordered by currency code, for example EUR, PLN, USD. Each sum is rounded
        // once, after all its unrounded amounts have been added.
        return groups
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new GoalRealizedExpenseGroup(
                pair.Key,
                Round(pair.Value.Sum),
                Round(pair.Value.Sum),
                pair.Value.Items))
            .ToList();
    }

    /// <summary>
    /// Variance is target minus realized, so a positive value means less was spent than planned.
    /// For target 1000 and realized 850 this gives variance 150, variance percent 15, realized
    /// percent 85 and status "savings".
    /// </summary>
    private static (decimal? Variance, decimal? VariancePct, decimal? RealizedPct, string? Status) CostVarianceFields(
        decimal target,
        decimal realized)
    {
        // When nothing has been realized, all four fields are null.
        if (realized <= 0.00001m)
        {
            return (null, null, null, null);
        }

        var variance = Round(target - realized);
        // With a zero target the percentages would divide by zero, so they stay null while
        // variance and status are still set.
        bool hasTarget = target > 0.00001m;
        decimal? variancePct = hasTarget ? Round(variance / target * 100m) : null;
        decimal? realizedPct = hasTarget ? Round(realized / target * 100m) : null;
        // A difference of up to 0.01 in either direction counts as on_track. For target 500 and
        // realized 620, the variance is -120, so the status is overspend.
        var status = Math.Abs(variance) <= 0.01m
            ? "on_track"
            : variance > 0m
                ? "savings"
                : "overspend";
        return (variance, variancePct, realizedPct, status);
    }

    private async Task RecalcAfterSourceChangeAsync(
        int userId,
        string scope,
        IReadOnlyList<GoalSourceDraft> sources,
        CancellationToken cancellationToken)
    {
        // When the allocation schema isn't ready, the method returns quietly and skips the
        // recalculation without raising an error.
        if (!await _allocationService.IsSchemaReadyAsync(cancellationToken))
        {
            return;
        }

        // Only the kind and id of each source are passed on, as pairs, for the current account id.
        await _allocationService.RecalcForSourcesAsync(
            userId,
            RequireAccountId(),
            scope,
            sources.Select(source => (source.SourceKind, source.SourceId)).ToList(),
            cancellationToken);
    }

    /// <summary>Pokrycie celów ACHIEVED – wg priorytetu i terminu.</summary>
    private async Task<IReadOnlyList<GoalListItem>> ApplyAchievedCoverageAsync(
        int userId,
        long accountId,
        List<GoalListItem> items,
        CancellationToken cancellationToken)
    {
        // Only goals that are ACHIEVED and dedicated take part in coverage; every other item is
        // returned unchanged.
        var achievedIndexes = new List<int>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (string.Equals(item.Status, "ACHIEVED", StringComparison.OrdinalIgnoreCase) && item.IsDedicated)
            {
                achievedIndexes.Add(i);
            }
        }
        if (achievedIndexes.Count == 0)
        {
            return items;
        }

        // Unknown priorities fall back to rank 2, the same rank as MEDIUM.
        var priorityRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["HIGH"] = 3,
            ["MEDIUM"] = 2,
            ["LOW"] = 1
        };
        // The order is higher priority first, then the earliest due date. Goals with no due date
        // sort last via int.MaxValue, and equal goals are ordered by ascending Id so the result is
        // deterministic.
        achievedIndexes.Sort((a, b) =>
        {
            var ga = items[a];
            var gb = items[b];
            var pa = priorityRank.GetValueOrDefault(ga.Priority, 2);
            var pb = priorityRank.GetValueOrDefault(gb.Priority, 2);
            if (pa != pb)
            {
                return pb.CompareTo(pa);
            }
            var da = ga.DueDate?.DayNumber ?? int.MaxValue;
            var db = gb.DueDate?.DayNumber ?? int.MaxValue;
            if (da != db)
            {
                return da.CompareTo(db);
            }
            return ga.Id.CompareTo(gb.Id);
        });

        // Each distinct kind:id source becomes one shared pool, read once, that all achieved goals
        // draw from.
        var sourceRemaining = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var idx in achievedIndexes)
        {
            foreach (var source in items[idx].Sources)
            {
                var key = $"{source.SourceKind}:{source.SourceId}";
                if (!sourceRemaining.ContainsKey(key))
                {
                    sourceRemaining[key] = await _allocationService.SourceValueAsync(
                        accountId,
                        source.SourceKind,
                        source.SourceId,
                        cancellationToken);
                }
            }
        }

        // Every achieved goal starts at zero covered, so a goal with no usable sources still gets
        // a shortfall equal to its target.
        var grabbedByGoal = achievedIndexes.ToDictionary(idx => idx, _ => 0m);
        foreach (var idx in achievedIndexes)
        {
            // Allocation is greedy: goals in sorted order take from their own sources in list
            // order until their target is met. For one source worth 1000 shared by a HIGH goal and
            // a LOW goal of 600 each, the first covers 600 and the second gets 400, a shortfall of
            // 200.
            var need = Math.Max(0m, items[idx].TargetAmount);
            foreach (var source in items[idx].Sources)
            {
                if (need <= 0.00001m)
                {
                    break;
                }
                var key = $"{source.SourceKind}:{source.SourceId}";
                if (!sourceRemaining.TryGetValue(key, out var rem))
                {
                    continue;
                }
                // A negative source value is treated as zero, so it never raises a goal's need.
                var take = Math.Min(need, Math.Max(0m, rem));
                sourceRemaining[key] = rem - take;
                grabbedByGoal[idx] += take;
                need -= take;
            }
        }

        for (int i = 0; i < items.Count; i++)
        {
            // Indexes that aren't achieved dedicated goals keep their original record.
            if (!grabbedByGoal.ContainsKey(i))
            {
                continue;
            }
            var target = Math.Max(0m, items[i].TargetAmount);
            var covered = Round(grabbedByGoal[i]);
            var shortfall = Round(Math.Max(0m, target - covered));
            // The record is replaced through a with-expression, and coverage counts as OK when at
            // most 0.01 is still missing.
            items[i] = items[i] with
            {
                CoverageOk = shortfall <= 0.01m,
                CoverageShortfall = shortfall
            };
        }

        return items;
    }

    /// <summary>
    /// The average is the monthly movement total over the last N months counted back from today.
    /// For months 3 and movements totalling 900, the result is 300. A non-positive goal id or month
    /// count returns null.
    /// </summary>
    private static async Task<decimal?> PaceMonthlyAsync(
        BranotoDbContext context,
        int userId,
        string scope,
        int goalId,
        int months,
        CancellationToken cancellationToken)
    {
        if (goalId <= 0 || months <= 0)
        {
            return null;
        }
        var from = DateOnly.FromDateTime(DateTime.Today.AddMonths(-months));
        // The nullable cast lets SumAsync return null when there are no rows, and that null
        // becomes 0 instead of failing.
        decimal sum = scope == "STRATEGIC"
            ? await context.PortfolioGoalStrategicMovements.AsNoTracking()
                .Where(item => item.UserId == userId && item.GoalId == goalId && item.MovementDate >= from)
                .SumAsync(item => (decimal?)item.Amount, cancellationToken) ?? 0m
            : await context.PortfolioGoalMovements.AsNoTracking()
                .Where(item => item.UserId == userId && item.GoalId == goalId && item.MovementDate >= from)
                .SumAsync(item => (decimal?)item.Amount, cancellationToken) ?? 0m;
        return Round(sum / months);
    }

    private static decimal? RequiredMonthlyToDue(decimal remaining, DateOnly? dueDate)
    {
        if (remaining <= 0.00001m || dueDate is null)
        {
            return null;
        }
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Months are counted only from calendar year and month, ignoring the day. With the due
        // date three calendar months ahead and 900 remaining, this gives 300 a month.
        var months = (dueDate.Value.Year - today.Year) * 12 + (dueDate.Value.Month - today.Month);
        // When the due month is the current month or has already passed, the whole remaining
        // amount is due now.
        if (months < 1)
        {
            return Round(remaining);
        }
        return Round(remaining / months);
    }

    /// <summary>
    /// An ACCOUNT source is worth its balance from the balance service, and a PORTFOLIO source the
    /// NavValue of its first metrics row, or 0 when there is none. Kind matching ignores case;
    /// other kinds and non-positive ids are worth 0.
    /// </summary>
    private async Task<decimal> SourceValueAsync(
        BranotoDbContext context,
        string sourceKind,
        int sourceId,
        CancellationToken cancellationToken)
    {
        if (sourceId <= 0)
        {
            return 0m;
        }

        if (string.Equals(sourceKind, "ACCOUNT", StringComparison.OrdinalIgnoreCase))
        {
            return Round(await _balanceService.GetBalanceAsync(sourceId, cancellationToken));
        }

        if (string.Equals(sourceKind, "PORTFOLIO", StringComparison.OrdinalIgnoreCase))
        {
            return Round(await context.PortfolioMetrics.AsNoTracking()
                .Where(metrics => metrics.PortfolioId == sourceId)
                .Select(metrics => (decimal?)metrics.NavValue)
                .FirstOrDefaultAsync(cancellationToken) ?? 0m);
        }

        return 0m;
    }

    /// <summary>
    /// The scope string picks the movement table, and the result is the rounded total of all of the
    /// goal's movements, or 0 when it has none.
    /// </summary>
    private static async Task<decimal> MovementsSumAsync(
        BranotoDbContext context,
        int userId,
        string scope,
        int goalId,
        CancellationToken cancellationToken)
    {
        if (scope == "STRATEGIC")
        {
            return Round(await context.PortfolioGoalStrategicMovements
                .AsNoTracking()
                .Where(item => item.UserId == userId && item.GoalId == goalId)
                .SumAsync(item => (decimal?)item.Amount, cancellationToken) ?? 0m);
        }

        return Round(await context.PortfolioGoalMovements
            .AsNoTracking()
            .Where(item => item.UserId == userId && item.GoalId == goalId)
            .SumAsync(item => (decimal?)item.Amount, cancellationToken) ?? 0m);
    }

    /// <summary>
    /// Goals without movements are missing from the result rather than mapped to zero, so callers
    /// have to handle absent keys.
    /// </summary>
    private static async Task<Dictionary<int, int>> CountMovementsAsync(
        BranotoDbContext context,
        int userId,
        string scope,
        List<int> goalIds,
        CancellationToken cancellationToken)
    {
        if (goalIds.Count == 0)
        {
            // An empty id list returns an empty dictionary without querying the database.
            return [];
        }

        if (scope == "STRATEGIC")
        {
            var grouped = await context.PortfolioGoalStrategicMovements
                .AsNoTracking()
                .Where(item => item.UserId == userId && goalIds.Contains(item.GoalId))
                .GroupBy(item => item.GoalId)
                .Select(group => new { GoalId = group.Key, Count = group.Count() })
                .ToListAsync(cancellationToken);

            return grouped.ToDictionary(item => item.GoalId, item => item.Count);
        }

        var legacy = await context.PortfolioGoalMovements
            .AsNoTracking()
            .Where(item => item.UserId == userId && goalIds.Contains(item.GoalId))
            .GroupBy(item => item.GoalId)
            .Select(group => new { GoalId = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);

        return legacy.ToDictionary(item => item.GoalId, item => item.Count);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing field throws GoalValidationException with
    /// that field's key. Missing type, priority and status default to SAVINGS, MEDIUM and ACTIVE,
    /// and the name must be 2 to 120 characters after trimming.
    /// </summary>
    private async Task<GoalDraft> ValidateDraftAsync(GoalDraft draft, CancellationToken cancellationToken)
    {
        var scope = GoalScopes.Normalize(draft.Scope);
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length is < 2 or > 120)
        {
            throw new GoalValidationException("name", "Nazwa celu musi mieć 2–120 znaków.");
        }

        var goalType = (draft.GoalType ?? "SAVINGS").Trim().ToUpperInvariant();
        if (!GoalTypes.All.Contains(goalType, StringComparer.OrdinalIgnoreCase))
        {
            throw new GoalValidationException("goal_type", "Nieprawidłowy typ celu.");
        }
        if (draft.TargetAmount < 0)
        {
            throw new GoalValidationException("target_amount", "Kwota docelowa nie może być ujemna.");
        }

        var priority = (draft.Priority ?? "MEDIUM").Trim().ToUpperInvariant();
        if (!GoalPriorities.All.Contains(priority, StringComparer.OrdinalIgnoreCase))
        {
            throw new GoalValidationException("priority", "Nieprawidłowy priorytet.");
        }

        var status = (draft.Status ?? "ACTIVE").Trim().ToUpperInvariant();
        if (!GoalStatuses.All.Contains(status, StringComparer.OrdinalIgnoreCase))
        {
            throw new GoalValidationException("status", "Nieprawidłowy status.");
        }

        // Sources are normalized first, and the existence check runs before the currency check, so
        // the currency lookup only sees ids that passed the existence check.
        var sources = NormalizeSources(draft.Sources);
        await EnsureSourcesExistAsync(sources, cancellationToken);
        await EnsureSourcesSameCurrencyAsync(sources, cancellationToken);

        // The returned copy carries the normalized values, with the target rounded and a blank
        // note turned into null.
        return draft with
        {
            Scope = scope,
            Name = name,
            GoalType = goalType,
            TargetAmount = Round(draft.TargetAmount),
            Priority = priority,
            Status = status,
            Note = NullIfEmpty(draft.Note),
            Sources = sources
        };
    }

    /// <summary>
    /// An ACCOUNT source must match an active financial account; any other kind is checked against
    /// portfolios. The kind is compared exactly to "ACCOUNT", with case mattering.
    /// </summary>
    private async Task EnsureSourcesExistAsync(IReadOnlyList<GoalSourceDraft> sources, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        foreach (var source in sources)
        {
            if (source.SourceKind == "ACCOUNT")
            {
                var exists = await context.FinancialAccounts.AsNoTracking()
                    .AnyAsync(account => account.Id == source.SourceId && account.IsActive, cancellationToken);
                if (!exists)
                {
                    throw new GoalValidationException("sources", $"Konto #{source.SourceId} nie istnieje.");
                }
            }
            else
            {
                var exists = await context.InvestPortfolios.AsNoTracking()
                    .AnyAsync(portfolio => portfolio.Id == source.SourceId, cancellationToken);
                if (!exists)
                {
                    throw new GoalValidationException("sources", $"Portfel #{source.SourceId} nie istnieje.");
                }
            }
        }
    }

    private async Task EnsureSourcesSameCurrencyAsync(
        List<GoalSourceDraft> sources,
        CancellationToken cancellationToken)
    {
        // Zero or one source can't conflict, so no database context is opened.
        if (sources.Count <= 1)
        {
            return;
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        string? expected = null;
        foreach (var source in sources)
        {
            string currency;
            if (source.SourceKind == "ACCOUNT")
            {
                currency = await context.FinancialAccounts.AsNoTracking()
                    .Where(account => account.Id == source.SourceId)
                    .Select(account => account.Currency)
                    .FirstOrDefaultAsync(cancellationToken) ?? "PLN";
            }
            else
            {
                currency = await context.InvestPortfolios.AsNoTracking()
                    .Where(portfolio => portfolio.Id == source.SourceId)
                    .Select(portfolio => portfolio.BaseCurrency)
                    .FirstOrDefaultAsync(cancellationToken) ?? "PLN";
            }

            // A missing or blank currency counts as PLN, and codes are trimmed and upper-cased
            // before being compared.
            currency = string.IsNullOrWhiteSpace(currency)
                ? "PLN"
                : currency.Trim().ToUpperInvariant();

            // The first source sets the expected currency. Any later source with a different one,
            // such as a USD portfolio next to a PLN account, throws.
            if (expected is null)
            {
                expected = currency;
                continue;
            }

            if (!string.Equals(expected, currency, StringComparison.OrdinalIgnoreCase))
            {
                throw new GoalValidationException(
                    "sources",
                    "Wszystkie źródła celu muszą mieć tę samą walutę.");
            }
        }
    }
}
