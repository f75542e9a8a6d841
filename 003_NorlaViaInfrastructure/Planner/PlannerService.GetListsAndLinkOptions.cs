/*
 * Reads planner lists, plus the choices for linking items to projects or goals. Each method opens
 * its own context from the factory and disposes it when done. Queries skip change tracking, since
 * results become read-only items. List rows are joined in memory to open-task counts from a second
 * grouped query, matched by list id.
 */
using System.Linq.Expressions;
using NorlaVia.Application.Planner;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    public async Task<IReadOnlyList<PlannerListItem>> GetListsAsync(
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        // The session and schema checks run before any database context is opened.
        EnsureSession();
        EnsureSchemaReady();
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        IQueryable<PlannerList> query = db.PlannerLists.AsNoTracking().AsQueryable();
        if (!includeArchived)
        {
            // Archived lists are removed unless the caller asks for them.
            query = query.Where(list => !list.IsArchived);
        }

        var lists = await query
            .OrderBy(list => list.SortOrder)
            .ThenBy(list => list.Name)
            .ToListAsync(cancellationToken);
        // A task counts as open if it has a list and no completion time. A list holding three
        // tasks, one of them completed, gets a count of 2.
        var openCounts = await db.PlannerTasks.AsNoTracking()
            .Where(task => task.ListId != null && task.CompletedAt == null)
            .GroupBy(task => task.ListId!.Value)
            .Select(group => new { ListId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(row => row.ListId, row => row.Count, cancellationToken);

        return lists.Select(list => new PlannerListItem(
                list.Id,
                list.Name,
                list.IconKey,
                list.Metadata,
                list.SortOrder,
                list.IsArchived,
                openCounts.TryGetValue(list.Id, out var count) ? count : 0))
            .ToList();
    }

    public async Task<IReadOnlyList<PlannerLinkOption>> GetLinkOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Projects come back sorted by name as id and name pairs. Goals below follow the same
        // shape.
        return await db.Projects.AsNoTracking()
            .OrderBy(project => project.Name)
            .Select(project => new PlannerLinkOption(project.Id, project.Name))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PlannerLinkOption>> GetGoalLinkOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.PortfolioGoals.AsNoTracking()
            .OrderBy(goal => goal.Name)
            .Select(goal => new PlannerLinkOption(goal.Id, goal.Name))
            .ToListAsync(cancellationToken);
    }
}
