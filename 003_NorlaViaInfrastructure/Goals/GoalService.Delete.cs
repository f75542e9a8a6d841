/*
 * Deletes one of the current user's goals in a normalized scope, together with its source links
 * and movement records, then recalculates the sources it used. Edit permission is required, and a
 * goal not matching id, user and scope raises a validation error keyed to "id". The goal's source
 * pairs are read before removal, so they can be passed to RecalcAfterSourceChangeAsync after the
 * save.
 */
using NorlaVia.Application.Goals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace NorlaVia.Infrastructure.Goals;

public sealed partial class GoalService : IGoalService
{
    public async Task DeleteAsync(string scope, int id, CancellationToken cancellationToken = default)
    {
        var user = _authorization.RequireEdit().User;
        scope = GoalScopes.Normalize(scope);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var goal = await db.PortfolioGoals.FirstOrDefaultAsync(item => item.Id == id && item.UserId == user.Id && item.Scope == scope, cancellationToken)
            ?? throw new GoalValidationException("id", "Cel nie istnieje.");

        // Read untracked before the RemoveRange below, because once saved these rows are gone and
        // the recalculation would have nothing to work on.
        var sourcePairs = await db.PortfolioGoalSources
            .AsNoTracking()
            .Where(source => source.UserId == user.Id && source.GoalType == scope && source.GoalId == id)
            .Select(source => new { source.SourceKind, source.SourceId })
            .ToListAsync(cancellationToken);

        db.PortfolioGoalSources.RemoveRange(
            db.PortfolioGoalSources.Where(source => source.UserId == user.Id && source.GoalType == scope && source.GoalId == id));

        // Strategic goals keep movements in their own table, and any other scope uses
        // PortfolioGoalMovements, so only one movement table is cleared.
        if (scope == "STRATEGIC")
        {
            db.PortfolioGoalStrategicMovements.RemoveRange(
                db.PortfolioGoalStrategicMovements.Where(item => item.UserId == user.Id && item.GoalId == id));
        }
        else
        {
            db.PortfolioGoalMovements.RemoveRange(
                db.PortfolioGoalMovements.Where(item => item.UserId == user.Id && item.GoalId == id));
        }

        db.PortfolioGoals.Remove(goal);
        // The link, movement and goal removals are committed together in this single save.
        await db.SaveChangesAsync(cancellationToken);

        // Recalculation runs only after the save, and only when the goal had linked sources.
        if (sourcePairs.Count > 0)
        {
            await RecalcAfterSourceChangeAsync(
                user.Id,
                scope,
                sourcePairs.Select(source => new GoalSourceDraft(source.SourceKind, source.SourceId, false, "AUTO", null)).ToList(),
                cancellationToken);
        }
    }

}
