/*
 * Reads the lists that planner screens choose from: planner categories with their open-task
 * counts, expense subcategories from finance, and active assets for linking tasks. Each method
 * checks the session first, then opens its own short-lived context from the factory and reads
 * without change tracking. Only the category listing also checks that the schema is ready. Every
 * list is sorted by sort order, then by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Application.Planner;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    public async Task<IReadOnlyList<PlannerCategoryItem>> ListCategoriesAsync(bool includeArchived, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        EnsureSchemaReady();
        await using var dbContext = await contextFactory.CreateDbContextAsync(cancellationToken);

        var query = dbContext.PlannerCategories.AsNoTracking().AsQueryable();
        // Archived categories are left out unless the caller asks for them.
        if (!includeArchived)
        {
            query = query.Where(category => !category.IsArchived);
        }

        var categories = await query
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .ToListAsync(cancellationToken);

        // A task counts as open when it has a category and no completion time. Categories with no
        // open tasks get no dictionary entry, so the lookup below returns 0 for them.
        var openCounts = await dbContext.PlannerTasks
            .AsNoTracking()
            .Where(task => task.CategoryId != null && task.CompletedAt == null)
            .GroupBy(task => task.CategoryId!.Value)
            .Select(group => new { CategoryId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(row => row.CategoryId, row => row.Count, cancellationToken);

        return categories.Select(category => MapCategory(category, openCounts.GetValueOrDefault(category.Id))).ToList();
    }

    public async Task<IReadOnlyList<PlannerFinancialCategoryOption>> ListFinancialCategoryOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var dbContext = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Keeps only active expense categories that have a parent, so top-level categories are
        // never offered. The kind must equal "EXPENSE" exactly.
        return await dbContext.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive && category.Kind == "EXPENSE" && category.ParentId != null)
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .Select(category => new PlannerFinancialCategoryOption(category.Id, category.Name))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PlannerLinkOption>> ListTaskLinkOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var dbContext = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Inactive assets are left out, so they can't be chosen as new link targets.
        return await dbContext.Assets
            .AsNoTracking()
            .Where(asset => asset.IsActive)
            .OrderBy(asset => asset.SortOrder)
            .ThenBy(asset => asset.Name)
            .Select(asset => new PlannerLinkOption(asset.Id, asset.Name))
            .ToListAsync(cancellationToken);
    }
}
