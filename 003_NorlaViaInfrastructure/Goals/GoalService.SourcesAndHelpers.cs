/*
 * Helpers for the goal service that validate a goal's funding sources, store them, copy the
 * primary source onto the goal row, and build display data such as source badges, labels, progress
 * and days left. A source is identified by a "KIND:id" key, which is used both to remove
 * duplicates and to look up labels and currencies. NormalizeSources returns exactly one primary
 * source, which ApplyPrimarySource reads. When a goal has no source rows, LegacySources rebuilds
 * one from the goal's own SourceKind and SourceId. The instance helpers throw unless a user
 * session and a selected account exist.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService : IGoalService
{
    /// <summary>
    /// Throws GoalValidationException for a null or empty list, an unknown kind or a non-positive
    /// id. Otherwise it returns an uppercased, de-duplicated list with exactly one primary.
    /// Example: [account 5 primary, ACCOUNT 5, portfolio 2 primary] becomes [ACCOUNT:5 primary,
    /// PORTFOLIO:2 not primary].
    /// </summary>
    private static List<GoalSourceDraft> NormalizeSources(IReadOnlyList<GoalSourceDraft> sources)
    {
        if (sources == null || sources.Count == 0)
        {
            throw new GoalValidationException("sources", "Dodaj co najmniej jedno źródło.");
        }

        List<GoalSourceDraft> result = new List<GoalSourceDraft>();
        // Kinds are already uppercased, so the case-insensitive comparer only adds tolerance for
        // mixed case.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GoalSourceDraft draft in sources)
        {
            string kind = (draft.SourceKind ?? string.Empty).Trim().ToUpperInvariant();
            if (!GoalSourceKinds.All.Contains(kind, StringComparer.OrdinalIgnoreCase))
            {
                throw new GoalValidationException("sources", "Nieprawidłowy rodzaj źródła.");
            }

            if (draft.SourceId <= 0)
            {
                throw new GoalValidationException("sources", "Wybierz źródło.");
            }

            // The first occurrence of a kind and id pair wins, so its IsPrimary flag and
            // allocation settings are kept and later duplicates are dropped.
            string key = $"{kind}:{draft.SourceId}";
            if (!seen.Add(key))
            {
                continue;
            }

            result.Add(new GoalSourceDraft(kind, draft.SourceId, draft.IsPrimary,
                NormalizeAllocationMode(draft.AllocationMode), draft.AllocationFixedAmount));
        }

        if (result.Count == 0)
        {
            throw new GoalValidationException("sources", "Dodaj co najmniej jedno źródło.");
        }

        // If nothing is flagged primary, the first source is promoted. If several are flagged,
        // only the earliest one keeps the flag.
        if (!result.Any(source => source.IsPrimary))
        {
            result[0] = result[0] with { IsPrimary = true };
        }
        else
        {
            bool sawPrimary = false;
            for (int i = 0; i < result.Count; i++)
            {
                if (!result[i].IsPrimary)
                {
                    continue;
                }

                if (sawPrimary)
                {
                    result[i] = result[i] with { IsPrimary = false };
                }
                else
                {
                    sawPrimary = true;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces all stored sources of one goal: it removes every existing row for the user, scope
    /// and goal, then adds one row per draft. Nothing is saved here, so the changes wait in the
    /// context until the caller saves. AllocationUpdatedAt is set to now only when the draft's mode
    /// is the exact string "FIXED".
    /// </summary>
    private static async Task SyncSourcesAsync(BranotoDbContext context, int userId, string scope, int goalId,
        IReadOnlyList<GoalSourceDraft> sources, DateTime now, CancellationToken cancellationToken)
    {
        List<PortfolioGoalSource> existing = await context.PortfolioGoalSources.Where(source =>
            source.UserId == userId && source.GoalType == scope && source.GoalId == goalId).ToListAsync(cancellationToken);
        context.PortfolioGoalSources.RemoveRange(existing);

        foreach (GoalSourceDraft source in sources)
        {
            context.PortfolioGoalSources.Add(new PortfolioGoalSource
            {
                UserId = userId,
                GoalType = scope,
                GoalId = goalId,
                SourceKind = source.SourceKind,
                SourceId = source.SourceId,
                AllocationPercentage = null,
                IsPrimary = source.IsPrimary,
                AllocationMode = NormalizeAllocationMode(source.AllocationMode),
                AllocationFixedAmount = source.AllocationFixedAmount,
                AllocationUpdatedAt = source.AllocationMode == "FIXED" ? now : null,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
    }

    /// <summary>
    /// Overwrites every editable field of the goal from the draft and stamps UpdatedAt with now.
    /// </summary>
    private static void ApplyGoal(PortfolioGoal entity, GoalDraft draft, DateTime now)
    {
        entity.Name = draft.Name;
        entity.GoalType = draft.GoalType;
        entity.TargetAmount = draft.TargetAmount;
        entity.DueDate = draft.DueDate;
        entity.IsDedicated = draft.IsDedicated;
        entity.Priority = draft.Priority;
        entity.Status = draft.Status;
        entity.Note = draft.Note;
        entity.UpdatedAt = now;
        ApplyPrimarySource(entity, draft.Sources);
    }

    /// <summary>
    /// Needs a non-empty list. When no source is flagged primary, the first one is used.
    /// </summary>
    private static void ApplyPrimarySource(PortfolioGoal entity, IReadOnlyList<GoalSourceDraft> sources)
    {
        GoalSourceDraft primary = sources.FirstOrDefault(source => source.IsPrimary) ?? sources[0];
        entity.SourceKind = primary.SourceKind;
        entity.SourceId = primary.SourceId;
    }

    /// <summary>
    /// Returns one synthetic primary AUTO source when the goal has a positive SourceId and a known
    /// kind, and an empty list otherwise. A null SourceId fails the pattern check.
    /// </summary>
    private static List<PortfolioGoalSource> LegacySources(PortfolioGoal goal)
    {
        // Bez dataseeda z portfolio_goal_sources: traktuj cel jako pojedyncze źródło główne.
        if (goal.SourceId is > 0 &&
            GoalSourceKinds.All.Contains(goal.SourceKind, StringComparer.OrdinalIgnoreCase))
        {
            return [new PortfolioGoalSource
            {
                UserId = goal.UserId,
                GoalType = goal.Scope,
                GoalId = goal.Id,
                SourceKind = goal.SourceKind,
                SourceId = goal.SourceId.Value,
                IsPrimary = true,
                AllocationMode = "AUTO",
                CreatedAt = goal.CreatedAt,
                UpdatedAt = goal.UpdatedAt
            }];
        }

        return [];
    }

    /// <summary>
    /// Maps "ACCOUNT:id" and "PORTFOLIO:id" keys to normalized currency codes across all accounts
    /// and portfolios. The prefixes keep the two loops from overwriting each other's entries.
    /// </summary>
    private static async Task<Dictionary<string, string>> BuildSourceCurrencyMapAsync(BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

        var accountRows =
            await context.FinancialAccounts.AsNoTracking()
                .Select(account => new { Key = string.Format("ACCOUNT:{0}", account.Id), Currency = account.Currency })
                .ToListAsync(cancellationToken);

        var portfolioRows =
            await context.InvestPortfolios.AsNoTracking()
                .Select(portfolio => new { Key = string.Format("PORTFOLIO:{0}", portfolio.Id), Currency = portfolio.BaseCurrency })
                .ToListAsync(cancellationToken);

        foreach (var row in accountRows)
        {
            result[row.Key] = NormalizeCurrencyCode(row.Currency);
        }

        foreach (var row in portfolioRows)
        {
            result[row.Key] = NormalizeCurrencyCode(row.Currency);
        }

        return result;
    }

    private static List<GoalSourceBadge> BuildSourceBadges(PortfolioGoal goal, List<PortfolioGoalSource> sources,
        Dictionary<string, string> labels)
    {
        // Falls back to the legacy single source only when the goal has no stored source rows.
        List<PortfolioGoalSource> rows = sources.Count > 0 ? sources : LegacySources(goal);
        return rows
            .Select(source =>
            {
                string key = $"{source.SourceKind}:{source.SourceId}";
                // A missing label falls back to text such as "ACCOUNT #5".
                labels.TryGetValue(key, out string? label);
                return new GoalSourceBadge(source.SourceKind, source.SourceId, label ?? $"{source.SourceKind} #{source.SourceId}", source.IsPrimary,
                    NormalizeAllocationMode(source.AllocationMode), source.AllocationFixedAmount);
            })
            .ToList();
    }

    /// <summary>
    /// Zero badges give a dash, two or more give a count such as "3 źródeł", and exactly one gives
    /// its own label.
    /// </summary>
    private static string ResolveSourceLabel(List<GoalSourceBadge> badges)
    {
        if (badges.Count == 0)
        {
            return "—";
        }

        if (badges.Count > 1)
        {
            return $"{badges.Count} źródeł";
        }

        return badges[0].Label;
    }

    /// <summary>
    /// Negative amounts become 0, and a positive target caps the value. Example: amount 120.005
    /// with target 100 gives 100.00, while target 0 only rounds, so 120.005 gives 120.01.
    /// </summary>
    private static decimal CapToTarget(decimal amount, decimal target)
    {
        decimal clamped = Math.Max(0m, amount);
        if (target <= 0m)
        {
            return Round(clamped);
        }

        return Round(Math.Min(clamped, target));
    }

    /// <summary>
    /// Returns 0 when the target is not positive. Example: target 300 and current 100 give 33.333,
    /// which is shown as 33.3, and current 450 is clamped to 100.
    /// </summary>
    private static decimal ProgressPercent(decimal target, decimal current)
    {
        if (target <= 0m)
        {
            return 0m;
        }

        return Math.Round(Math.Clamp(current / target * 100m, 0m, 100m), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Counts from the local date today, so a past due date gives a negative number and no due date
    /// gives null.
    /// </summary>
    private static int? DaysLeft(DateOnly? dueDate) =>
        dueDate.HasValue ? dueDate.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber : null;

    /// <summary>
    /// Unknown types are returned unchanged rather than translated.
    /// </summary>
    private static string TypeLabel(string type) => type.ToUpperInvariant() switch
    {
        "SAVINGS" => "Oszczędności",
        "INVEST" => "Inwestycje",
        "EXPENSE" => "Wydatek",
        _ => type
    };

    private static string StatusLabel(string status) => status.ToUpperInvariant() switch
    {
        "ACTIVE" => "Aktywny",
        "PAUSED" => "Wstrzymany",
        "ACHIEVED" => "Osiągnięty",
        "REALIZED" => "Zrealizowany",
        "DONE" => "Zakończony",
        _ => status
    };

    /// <summary>
    /// Any value other than FIXED, whatever its case or surrounding spaces, including null, becomes
    /// AUTO.
    /// </summary>
    private static string NormalizeAllocationMode(string? mode)
    {
        return (mode ?? "AUTO").Trim().ToUpperInvariant() == "FIXED"
            ? "FIXED"
            : "AUTO";
    }

    /// <summary>
    /// Throws InvalidOperationException when no user is logged in.
    /// </summary>
    private AuthenticatedUser EnsureSession()
    {
        return _userSession.CurrentUser ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");
    }

    /// <summary>
    /// Throws when no organization account is selected.
    /// </summary>
    private long RequireAccountId() =>
        _accountScope.CurrentAccountId ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");

    private static void EnsureSchemaReady(bool ready)
    {
        if (!ready)
        {
            throw new GoalValidationException("schema", "Brak tabel celów w bazie (portfolio_goals / portfolio_goal_sources / movements).");
        }
    }

    /// <summary>
    /// Example: "  " becomes null, and " a " becomes "a".
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        string? trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Example: 2.345 rounds to 2.35 and -2.345 to -2.35, because midpoints round away from zero.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
