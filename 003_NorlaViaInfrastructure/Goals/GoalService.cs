/*
 * Manages a signed-in user's savings goals within one scope: listing them, reading one, saving a
 * draft, recording manual deposits and withdrawals, and marking goals finished. Reads check the
 * session, and writes require edit rights; both also check the account scope, and listing and
 * saving first confirm that the goal tables can be queried. Listing loads goals, their sources,
 * source labels, source currencies and movement counts, then recalculates the scope's allocations
 * before it computes each goal's progress, pace and cost variance, and finally applies achieved
 * coverage. Saving inserts a new goal first so it gets an id, then syncs its sources, saves again,
 * recalculates allocations and re-reads the stored detail.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Goals;

/// <summary>
/// Warstwa infrastruktury modułu celów.
/// Wymaga aktywnej sesji i zakresu portfela.
/// </summary>
public sealed partial class GoalService : IGoalService
{
      /// <summary>
      /// Every operation creates its own context from this factory and disposes it at the end, so
      /// no context outlives a single call.
      /// </summary>
      private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
      private readonly IAccountBalanceService _balanceService;
      private readonly IGoalAllocationService _allocationService;
      private readonly INbpRatesService _nbpRatesService;
      private readonly IAccountScope _accountScope;
      private readonly IUserSession _userSession;
      private readonly TimeProvider _timeProvider;
      /// <summary>
      /// Write paths take the user from the editor returned by RequireEdit, while read paths take
      /// it from the session.
      /// </summary>
      private readonly IAuthorizationService _authorization;
      /// <summary>
      /// Supplies the base currency and converts the remaining amount of each active goal into it
      /// for the overview total.
      /// </summary>
      private readonly TransactionFxConverter _fxConverter;

      public GoalService(
          IDbContextFactory<BranotoDbContext> dbContextFactory,
          IAccountBalanceService balanceService,
          IGoalAllocationService allocationService,
          INbpRatesService nbpRatesService,
          IAccountScope accountScope,
          IUserSession userSession,
          TimeProvider timeProvider,
          IAuthorizationService authorization,
          TransactionFxConverter fxConverter)
      {
          _dbContextFactory = dbContextFactory;
          _balanceService = balanceService;
          _allocationService = allocationService;
          _nbpRatesService = nbpRatesService;
          _accountScope = accountScope;
          _userSession = userSession;
          _timeProvider = timeProvider;
          _authorization = authorization;
          _fxConverter = fxConverter;
      }

      /// <summary>
      /// Counts at most one row from each of the four goal tables. Any exception, such as a missing
      /// table, is caught and turned into false, so callers get a flag rather than a failure.
      /// </summary>
      public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
      {
          await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          try
          {
              await context.PortfolioGoals.AsNoTracking().Take(1).CountAsync(cancellationToken);
              await context.PortfolioGoalSources.AsNoTracking().Take(1).CountAsync(cancellationToken);
              await context.PortfolioGoalMovements.AsNoTracking().Take(1).CountAsync(cancellationToken);
              await context.PortfolioGoalStrategicMovements.AsNoTracking().Take(1).CountAsync(cancellationToken);
              return true;
          }
          catch
          {
              return false;
          }
      }

      /// <summary>
      /// Builds on ListAsync, so it inherits that method's session, account and schema checks.
      /// </summary>
      public async Task<GoalOverview> GetOverviewAsync(string scope, CancellationToken cancellationToken = default)
      {
          var items = await ListAsync(scope, cancellationToken);
          var active = items.Where(item => string.Equals(item.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)).ToList();
          // Averages progress over active goals only and rounds to one decimal, away from zero.
          // For example, 33.25 and 40 average to 36.625, which gives 36.6. With no active goals
          // the average is 0.
          var avg = active.Count > 0 ? Math.Round(active.Average(item => item.ProgressPct), 1, MidpointRounding.AwayFromZero) : 0m;
          var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
          var baseCurrency = _fxConverter.BaseCurrency();
          // Each remaining amount is converted from the goal's own currency at today's date. Every
          // row uses key 0 because only the Total of the sum is read.
          var remainingSum = await _fxConverter.SumAsync(
              active.Select(item => new FxAmountRow<int>(0, item.Currency, today, item.Remaining)).ToList(),
              baseCurrency, cancellationToken);
          return new GoalOverview(
              GoalScopes.Normalize(scope),
              new GoalSummary(items.Count, active.Count, Round(remainingSum.Total), avg, baseCurrency));
      }

      public async Task<IReadOnlyList<GoalListItem>> ListAsync(string scope, CancellationToken cancellationToken = default)
      {
          var user = EnsureSession();
          // Called here only for its check; the account id is fetched again later, where it is
          // needed.
          RequireAccountId();
          EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
          // The scope is normalized once, so the goal query, the source filter and the
          // recalculation all use the same canonical value.
          scope = GoalScopes.Normalize(scope);

          await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          // Goals are ordered by highest priority first, then earliest due date, then name. The
          // result list keeps this order.
          var goals = await context.PortfolioGoals
              .AsNoTracking()
              .Where(goal => goal.UserId == user.Id && goal.Scope == scope)
              .OrderByDescending(goal => goal.Priority)
              .ThenBy(goal => goal.DueDate)
              .ThenBy(goal => goal.Name)
              .ToListAsync(cancellationToken);
          // An empty scope returns at once and skips the allocation recalculation and coverage
          // steps.
          if (goals.Count == 0)
          {
              return Array.Empty<GoalListItem>();
          }

          var goalIds = goals.Select(goal => goal.Id).ToList();
          // The source's GoalType column is matched against the scope. Primary sources sort first,
          // so each goal's filtered source list keeps its primary at the front.
          var sources = await context.PortfolioGoalSources
              .AsNoTracking()
              .Where(source => source.UserId == user.Id && source.GoalType == scope && goalIds.Contains(source.GoalId))
              .OrderByDescending(source => source.IsPrimary)
              .ThenBy(source => source.Id)
              .ToListAsync(cancellationToken);
          var labels = await BuildSourceLabelMapAsync(context, cancellationToken);
          var sourceCurrencies = await BuildSourceCurrencyMapAsync(context, cancellationToken);
          var movementsCounts = await CountMovementsAsync(context, user.Id, scope, goalIds, cancellationToken);

          // Allocations are recalculated only when the allocation tables are ready. This runs
          // before any per-goal amounts are computed.
          if (await _allocationService.IsSchemaReadyAsync(cancellationToken))
          {
              await _allocationService.RecalcForScopeAsync(
                  user.Id,
                  RequireAccountId(),
                  scope,
                  cancellationToken);
          }

          var accountId = RequireAccountId();
          var realizedByGoal = await LoadRealizedExpenseGroupsByGoalIdAsync(
              context, user.Id, accountId, scope, goals, sources, sourceCurrencies, cancellationToken);

          var result = new List<GoalListItem>(goals.Count);
          foreach (var goal in goals)
          {
              // Sources are filtered in memory from the list loaded above, so there is no extra
              // query per goal.
              var goalSources = sources.Where(source => source.GoalId == goal.Id).ToList();
              var badges = BuildSourceBadges(goal, goalSources, labels);
              var current = await ComputeCurrentAmountAsync(context, user.Id, goal, goalSources, liveOnly: false, cancellationToken);
              var progress = ProgressPercent(goal.TargetAmount, current);
              // Finished goals always report zero remaining. For other goals the shortfall is
              // clamped at zero: a target of 1000 with 1200 current gives 0, not -200.
              var remaining = GoalStatuses.IsFinished(goal.Status)
                  ? 0m
                  : Math.Max(0m, Round(goal.TargetAmount - current));
              // Goals without movements are absent from the map, so the count falls back to 0.
              movementsCounts.TryGetValue(goal.Id, out var movementsCount);
              // Pace is measured over the last 6 months of movements for this goal.
              var pace = await PaceMonthlyAsync(context, user.Id, scope, goal.Id, 6, cancellationToken);
              var requiredMonthly = RequiredMonthlyToDue(remaining, goal.DueDate);
              realizedByGoal.TryGetValue(goal.Id, out var realizedGroups);
              // A goal with no realized expense groups gets an empty list, so its realized total
              // sums to 0.
              realizedGroups ??= new List<GoalRealizedExpenseGroup>();
              var realizedTotal = Round(realizedGroups.Sum(group => group.TotalInPlanCurrency));
              var (costVsBudget, realizedVsTarget, achievementPct, varianceStatus) = CostVarianceFields(goal.TargetAmount, realizedTotal);
              result.Add(new GoalListItem(
                  goal.Id,
                  goal.Scope,
                  goal.Name,
                  goal.GoalType,
                  TypeLabel(goal.GoalType),
                  Round(goal.TargetAmount),
                  current,
                  progress,
                  remaining,
                  goal.DueDate,
                  DaysLeft(goal.DueDate),
                  goal.Priority,
                  goal.Status,
                  StatusLabel(goal.Status),
                  goal.IsDedicated,
                  NullIfEmpty(goal.Note),
                  ResolveSourceLabel(badges),
                  badges,
                  movementsCount,
                  pace,
                  requiredMonthly,         // wymagana miesięczna kwota do terminu
                  null,
                  null,
                  realizedTotal,
                  realizedGroups,
                  costVsBudget,
                  realizedVsTarget,
                  achievementPct,
                  varianceStatus,
                  ResolvePlanCurrency(goal, goalSources, sourceCurrencies)));
          }
          // Coverage of achieved goals is applied to the complete list in a final pass.
          return await ApplyAchievedCoverageAsync(user.Id, accountId, result, cancellationToken);
      }

      /// <summary>
      /// Returns null instead of throwing when no goal with this id exists for the user in the
      /// given scope.
      /// </summary>
      public async Task<GoalDetail?> GetAsync(string scope, int id, CancellationToken cancellationToken = default)
      {
          var user = EnsureSession();
          RequireAccountId();
          scope = GoalScopes.Normalize(scope);
          await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          var goal = await context.PortfolioGoals
              .AsNoTracking()
              .FirstOrDefaultAsync(item => item.Id == id && item.UserId == user.Id && item.Scope == scope, cancellationToken);
          if (goal is null)
          {
              return null;
          }
          return await BuildDetailAsync(context, user.Id, goal, cancellationToken);
      }

      public async Task<GoalDetail?> SaveAsync(GoalDraft draft, CancellationToken cancellationToken = default)
      {
          // Fails before any database work when the current user cannot edit. Validation below may
          // also throw.
          var editor = _authorization.RequireEdit();
          var user = editor.User;
          RequireAccountId();
          EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
          var validated = await ValidateDraftAsync(draft, cancellationToken);

          await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          var now = _timeProvider.GetUtcNow().UtcDateTime;
          var scope = validated.Scope;

          PortfolioGoal entity;
          // On update, the goal must belong to the user and sit in the validated scope; otherwise
          // a validation error keyed to "id" is raised.
          if (validated.Id is { } id)
          {
              entity = await context.PortfolioGoals.FirstOrDefaultAsync(
                           item => item.Id == id && item.UserId == user.Id && item.Scope == scope, cancellationToken)
                  ?? throw new GoalValidationException("id", "Cel nie istnieje.");
              ApplyGoal(entity, validated, now);
          }
          else
          {
              // The primary source is the first one flagged as primary, falling back to the first
              // listed. This needs at least one validated source, because an empty list throws on
              // index 0.
              var primary = validated.Sources.FirstOrDefault(source => source.IsPrimary) ?? validated.Sources[0];
              entity = new PortfolioGoal
              {
                  UserId = user.Id,
                  Scope = scope,
                  Name = validated.Name,
                  GoalType = validated.GoalType,
                  TargetAmount = validated.TargetAmount,
                  CurrentAmount = 0m,
                  DueDate = validated.DueDate,
                  SourceKind = primary.SourceKind,
                  SourceId = primary.SourceId,
                  IsDedicated = validated.IsDedicated,
                  Priority = validated.Priority,
                  Status = validated.Status,
                  Note = validated.Note,
                  CreatedAt = now,
                  UpdatedAt = now
              };
              context.PortfolioGoals.Add(entity);
              // This first save makes the database assign entity.Id, which the source sync below
              // needs.
              await context.SaveChangesAsync(cancellationToken);
          }

          // Sources are synced for both new and updated goals. The primary source fields are then
          // copied onto the goal, and everything is saved in one call.
          await SyncSourcesAsync(context, user.Id, scope, entity.Id, validated.Sources, now, cancellationToken);
          ApplyPrimarySource(entity, validated.Sources);
          entity.UpdatedAt = now;
          await context.SaveChangesAsync(cancellationToken);

          // Allocations are recalculated only after the goal and its sources are committed.
          await RecalcAfterSourceChangeAsync(user.Id, scope, validated.Sources, cancellationToken);

          // Re-reading through GetAsync returns the persisted state rather than the in-memory
          // entity.
          return await GetAsync(scope, entity.Id, cancellationToken);
      }

      /// <summary>
      /// Achieved and realized differ only in the status code passed to the shared freeze helper.
      /// </summary>
      public Task MarkAchievedAsync(string scope, int id, CancellationToken cancellationToken = default)
          => FreezeAndSetStatusAsync(scope, id, "ACHIEVED", cancellationToken);

      public Task MarkRealizedAsync(string scope, int id, CancellationToken cancellationToken = default)
          => FreezeAndSetStatusAsync(scope, id, "REALIZED", cancellationToken);

      public async Task AddMovementAsync(string scope, int goalId, GoalMovementDraft draft, CancellationToken cancellationToken = default)
      {
          var editor = _authorization.RequireEdit();
          var user = editor.User;
          scope = GoalScopes.Normalize(scope);

          await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
          var goal = await context.PortfolioGoals.FirstOrDefaultAsync(
              item => item.Id == goalId && item.UserId == user.Id && item.Scope == scope, cancellationToken)
              ?? throw new GoalValidationException("id", "Cel nie istnieje.");

          // Dedicated goals reject manual deposits and withdrawals; the error is keyed to
          // "amount".
          if (goal.IsDedicated)
          {
              throw new GoalValidationException("amount", "Cel dedykowany nie przyjmuje ręcznych wpłat.");
          }

          // A missing type defaults to IN, and trimming plus upper-casing lets input such as " out
          // " through. Anything other than IN or OUT is rejected.
          var movementType = (draft.MovementType ?? "IN").Trim().ToUpperInvariant();
          if (movementType != "IN" && movementType != "OUT")
          {
              throw new GoalValidationException("movement_type", "Niepoprawny typ ruchu.");
          }

          // Zero and negative amounts are rejected, so the direction comes only from the movement
          // type.
          if (draft.Amount <= 0)
          {
              throw new GoalValidationException("amount", "Kwota musi być większa od zera.");
          }

          var amount = Round(Math.Abs(draft.Amount));
          // A withdrawal of 120 is stored as -120, and a deposit of 120 as 120.
          var signedAmount = movementType == "OUT" ? -amount : amount;

          var now = _timeProvider.GetUtcNow().UtcDateTime;
          var note = NullIfEmpty(draft.Note);
          // Strategic goals keep their movements in a separate table; every other scope uses the
          // common movement table.
          if (scope == "STRATEGIC")
          {
              context.PortfolioGoalStrategicMovements.Add(new PortfolioGoalStrategicMovement
              {
                  UserId = user.Id,
                  GoalId = goalId,
                  MovementDate = draft.MovementDate,
                  Amount = signedAmount,
                  Note = note,
                  CreatedAt = now
              });
          }
          else
          {
              context.PortfolioGoalMovements.Add(new PortfolioGoalMovement
              {
                  UserId = user.Id,
                  GoalId = goalId,
                  MovementDate = draft.MovementDate,
                  Amount = signedAmount,
                  Note = note,
                  CreatedAt = now
              });
          }
          // The goal's running amount is adjusted in the same save as the movement row, so both
          // are committed together. Nothing here stops the amount from going below zero.
          goal.CurrentAmount = Round(goal.CurrentAmount + signedAmount);
          goal.UpdatedAt = now;
          await context.SaveChangesAsync(cancellationToken);
      }
}
