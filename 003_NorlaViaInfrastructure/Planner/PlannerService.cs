/*
 * Provides the planner's account-scoped operations on lists, categories and tasks, backed by
 * Entity Framework Core. Each method opens its own context from the factory and disposes it in a
 * finally block, so no context or change tracker is shared between calls. Writing methods first
 * demand edit rights and check the schema, then resolve the current account id. Each lookup of the
 * list, category or task being read, changed or deleted filters on that id, so a row of another
 * account behaves as missing. Listing methods run no-tracking queries, then add counts through a
 * second grouped query keyed by the ids the first one returned.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// Factory for short-lived contexts; every method below creates one and disposes it itself,
    /// which keeps concurrent calls on this service from sharing a context.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IBudgetService budgetService;
    /// <summary>
    /// Source of the account id through RequireAccountId; every query below scopes its main rows by
    /// that id.
    /// </summary>
    private readonly IAccountScope accountScope;
    private readonly IUserSession userSession;
    private readonly IAuthorizationService authorization;
    /// <summary>
    /// All clock reads go through this provider: stored timestamps use its UTC time, while task
    /// filtering uses its local calendar date.
    /// </summary>
    private readonly TimeProvider timeProvider;
    private readonly ILogger<PlannerService> logger;
    private readonly TransactionFxConverter fxConverter;

    public PlannerService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IBudgetService budgetService,
        IAccountScope accountScope,
        IUserSession userSession,
        IAuthorizationService authorization,
        TimeProvider timeProvider,
        ILogger<PlannerService> logger,
        TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.budgetService = budgetService;
        this.accountScope = accountScope;
        this.userSession = userSession;
        this.authorization = authorization;
        this.timeProvider = timeProvider;
        this.logger = logger;
        this.fxConverter = fxConverter;
    }

    /// <summary>
    /// Probes both planner tables by counting at most one row from each, so the query stays cheap
    /// even on large tables.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            _ = await context.PlannerTasks.AsNoTracking().Take(1)
                .CountAsync(cancellationToken);
            _ = await context.PlannerLists.AsNoTracking().Take(1)
                .CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Builds everything a task form needs in one object; the lookups run one after another, each
    /// opening and disposing its own context.
    /// </summary>
    public async Task<PlannerFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        this.EnsureSession();
        // Archived lists and categories are included here, so the options hold every list and
        // category of the account, whether archived or not.
        IReadOnlyList<PlannerListItem> lists = await this.ListListsAsync(
            includeArchived: true, cancellationToken);
        IReadOnlyList<PlannerCategoryItem> categories = await this.ListCategoriesAsync(
            includeArchived: true, cancellationToken);
        IReadOnlyList<PlannerFinancialCategoryOption> financial = await this.ListFinancialCategoriesAsync(
            cancellationToken);
        IReadOnlyList<PlannerLinkOption> projects = await this.ListProjectOptionsAsync(cancellationToken);
        IReadOnlyList<PlannerLinkOption> goals = await this.ListGoalOptionsAsync(cancellationToken);
        IReadOnlyList<PlannerLinkOption> assets = await this.ListAssetOptionsAsync(cancellationToken);
        // Priorities, recurrence kinds and mail securities come from static sets rather than the
        // database.
        return new PlannerFormOptions(
            lists, categories, financial, PlannerPriorities.All,
            PlannerRecurrenceKinds.All, PlannerMailSecurities.All,
            projects, goals, assets);
    }

    public async Task<IReadOnlyList<PlannerListItem>> ListListsAsync(
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        // The account id is resolved before a context is created, so a failure here opens no
        // connection.
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            IQueryable<PlannerList> query = context.PlannerLists
                .AsNoTracking()
                .Where(list => list.OrganizationAccountId == accountId);
            // Without the flag only active lists are returned; with it, archived lists appear too,
            // mixed into the same sort order.
            if (!includeArchived)
            {
                query = query.Where(list => !list.IsArchived);
            }

            // Sorted by SortOrder, with ties broken by name; lists with SortOrder 0 named "B" and
            // "A" and one with SortOrder 1 come back as A, B, then the SortOrder 1 list.
            List<PlannerList> rows = await query
                .OrderBy(list => list.SortOrder)
                .ThenBy(list => list.Name)
                .ToListAsync(cancellationToken);
            // The ids of the lists just read limit the count query below to those lists; an empty
            // result gives an empty array, so no task matches and every count stays empty.
            long[] ids = [.. rows.Select(static list => list.Id)];
            // Counts only open tasks, those with no CompletedAt, per list in one grouped query
            // instead of one query per list.
            Dictionary<long, int> counts = await context.PlannerTasks
                .AsNoTracking()
                .Where(task => task.ListId != null && ids.Contains(task.ListId.Value) && task.CompletedAt == null)
                .GroupBy(static task => task.ListId!.Value)
                .Select(static group => new { group.Key, Count = group.Count() })
                .ToDictionaryAsync(static row => row.Key, static row => row.Count,
                    cancellationToken);
            // A list with no open tasks has no entry in the dictionary, so GetValueOrDefault
            // reports 0 for it.
            return [.. rows.Select(list => new PlannerListItem(
                list.Id,
                list.Name,
                list.Color,
                list.SortOrder,
                list.IsArchived,
                counts.GetValueOrDefault(list.Id)))];
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    public async Task<PlannerListItem> SaveListAsync(
        PlannerListDraft draft,
        CancellationToken cancellationToken = default)
    {
        // Edit rights are demanded first, so an unauthorized caller fails before any validation or
        // database work.
        AuthorizedEditor editor = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        // The name is validated before a context is opened, so an invalid draft costs no
        // connection.
        string name = RequireName(draft.Name, "name");
        long accountId = this.RequireAccountId();
        // The time is read once, so a new list gets identical CreatedAt and UpdatedAt values.
        DateTime now = this.timeProvider.GetUtcNow().UtcDateTime;
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerList entity;
            // A draft with an Id updates that list; a draft without one inserts a new list.
            if (draft.Id is { } id)
            {
                // The lookup also matches the account id, so an id of another account's list
                // yields the same not-found error as an unknown id.
                entity = await context.PlannerLists.FirstOrDefaultAsync(
                    list => list.Id == id && list.OrganizationAccountId == accountId,
                    cancellationToken)
                    ?? throw new PlannerValidationException(
                        "id", "Lista nie istnieje.");
                // UserId is left unchanged on update, so the list keeps the user who created it.
                entity.Name = name;
                entity.Color = TrimOrNull(draft.Color);
                entity.SortOrder = draft.SortOrder;
                entity.IsArchived = draft.IsArchived;
                entity.UpdatedAt = now;
            }
            else
            {
                // The new list is stamped with the current account and with the editor returned by
                // RequireEdit as its owner.
                entity = new PlannerList
                {
                    OrganizationAccountId = accountId,
                    UserId = editor.User.Id,
                    Name = name,
                    Color = TrimOrNull(draft.Color),
                    SortOrder = draft.SortOrder,
                    IsArchived = draft.IsArchived,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _ = context.PlannerLists.Add(entity);
            }

            // After this save the database has assigned the Id of a new list, which the count
            // query below needs.
            _ = await context.SaveChangesAsync(cancellationToken);
            // A newly created list has no tasks yet, so this count is 0 for inserts; for updates
            // it counts that list's open tasks.
            int count = await context.PlannerTasks.AsNoTracking()
                .CountAsync(task => task.ListId == entity.Id
                    && task.CompletedAt == null, cancellationToken);
            return new PlannerListItem(
                entity.Id, entity.Name, entity.Color, entity.SortOrder,
                entity.IsArchived, count);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Sets the archived flag to the given value in either direction; the list's tasks are not
    /// touched.
    /// </summary>
    public async Task ArchiveListAsync(
        long id, bool archived, CancellationToken cancellationToken = default)
    {
        _ = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            // A missing id, or an id of another account, throws a validation error keyed to "id"
            // instead of returning silently.
            PlannerList list = await context.PlannerLists.FirstOrDefaultAsync(
                candidate => candidate.Id == id && candidate.OrganizationAccountId == accountId,
                cancellationToken)
                ?? throw new PlannerValidationException("id", "Lista nie istnieje.");
            list.IsArchived = archived;
            list.UpdatedAt = this.timeProvider.GetUtcNow().UtcDateTime;
            _ = await context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Deletes only an empty list; the existence check runs first, so an unknown id is reported as
    /// missing rather than as in use.
    /// </summary>
    public async Task DeleteListAsync(long id, CancellationToken cancellationToken = default)
    {
        _ = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerList entity = await context.PlannerLists.FirstOrDefaultAsync(
                list => list.Id == id && list.OrganizationAccountId == accountId,
                cancellationToken)
                ?? throw new PlannerValidationException("id", "Lista nie istnieje.");
            // Any task referring to the list blocks deletion, completed tasks included, unlike the
            // counts shown elsewhere, which cover only open tasks.
            bool used = await context.PlannerTasks.AnyAsync(
                task => task.ListId == id, cancellationToken);
            if (used)
            {
                throw new PlannerValidationException(
                    "id", "Najpierw przenieś lub usuń sprawy z listy.");
            }

            // Removal and the save happen only after both checks pass, so a refused delete changes
            // nothing.
            _ = context.PlannerLists.Remove(entity);
            _ = await context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Mirrors ListListsAsync for categories: account filter, optional hiding of archived rows,
    /// order by SortOrder then name, and open-task counts per category.
    /// </summary>
    public async Task<IReadOnlyList<PlannerCategoryItem>> ListCategoriesAsync(
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            IQueryable<PlannerCategory> query = context.PlannerCategories
                .AsNoTracking()
                .Where(category => category.OrganizationAccountId == accountId);
            if (!includeArchived)
            {
                query = query.Where(category => !category.IsArchived);
            }

            List<PlannerCategory> rows = await query
                .OrderBy(category => category.SortOrder)
                .ThenBy(category => category.Name)
                .ToListAsync(cancellationToken);
            // An empty category result gives an empty id array, so the count query matches nothing
            // and every count stays 0.
            long[] ids = [.. rows.Select(static row => row.Id)];
            Dictionary<long, int> counts = await context.PlannerTasks
                .AsNoTracking()
                .Where(task => task.CategoryId != null
                    && ids.Contains(task.CategoryId!.Value)
                    && task.CompletedAt == null)
                .GroupBy(static task => task.CategoryId!.Value)
                .Select(static group => new { group.Key, Count = group.Count() })
                .ToDictionaryAsync(static row => row.Key, static row => row.Count,
                    cancellationToken);
            // Categories without open tasks are missing from the dictionary and get 0 through
            // GetValueOrDefault.
            return [.. rows.Select(category => new PlannerCategoryItem(
                category.Id,
                category.Name,
                category.Color,
                category.SortOrder,
                category.IsArchived,
                counts.GetValueOrDefault(category.Id)))];
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Mirrors SaveListAsync: an Id updates an existing category of the current account, no Id
    /// inserts one owned by the editor, and the result carries the open-task count.
    /// </summary>
    public async Task<PlannerCategoryItem> SaveCategoryAsync(
        PlannerCategoryDraft draft,
        CancellationToken cancellationToken = default)
    {
        AuthorizedEditor editor = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        string name = RequireName(draft.Name, "name");
        long accountId = this.RequireAccountId();
        DateTime now = this.timeProvider.GetUtcNow().UtcDateTime;
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerCategory entity;
            if (draft.Id is { } id)
            {
                // Matching on the account id as well makes another account's category look
                // nonexistent.
                entity = await context.PlannerCategories.FirstOrDefaultAsync(
                    category => category.Id == id && category.OrganizationAccountId == accountId,
                    cancellationToken)
                    ?? throw new PlannerValidationException(
                        "id", "Kategoria nie istnieje.");
                entity.Name = name;
                entity.Color = TrimOrNull(draft.Color);
                entity.SortOrder = draft.SortOrder;
                entity.IsArchived = draft.IsArchived;
                entity.UpdatedAt = now;
            }
            else
            {
                entity = new PlannerCategory
                {
                    OrganizationAccountId = accountId,
                    UserId = editor.User.Id,
                    Name = name,
                    Color = TrimOrNull(draft.Color),
                    SortOrder = draft.SortOrder,
                    IsArchived = draft.IsArchived,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _ = context.PlannerCategories.Add(entity);
            }

            // The save assigns the Id of a new category before the count query uses it.
            _ = await context.SaveChangesAsync(cancellationToken);
            int count = await context.PlannerTasks.AsNoTracking()
                .CountAsync(task => task.CategoryId == entity.Id
                    && task.CompletedAt == null, cancellationToken);
            return new PlannerCategoryItem(
                entity.Id, entity.Name, entity.Color, entity.SortOrder,
                entity.IsArchived, count);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Sets the archived flag to the given value in either direction; tasks linked to the category
    /// keep their link.
    /// </summary>
    public async Task ArchiveCategoryAsync(
        long id, bool archived, CancellationToken cancellationToken = default)
    {
        _ = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerCategory category = await context.PlannerCategories.FirstOrDefaultAsync(
                candidate => candidate.Id == id && candidate.OrganizationAccountId == accountId,
                cancellationToken)
                ?? throw new PlannerValidationException(
                    "id", "Kategoria nie istnieje.");
            category.IsArchived = archived;
            category.UpdatedAt = this.timeProvider.GetUtcNow().UtcDateTime;
            _ = await context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Deletes a category only when no task, completed or open, refers to it.
    /// </summary>
    public async Task DeleteCategoryAsync(
        long id, CancellationToken cancellationToken = default)
    {
        _ = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerCategory entity = await context.PlannerCategories.FirstOrDefaultAsync(
                category => category.Id == id && category.OrganizationAccountId == accountId,
                cancellationToken)
                ?? throw new PlannerValidationException(
                    "id", "Kategoria nie istnieje.");
            // The check runs after the lookup, so an unknown id is reported as missing rather than
            // as in use.
            bool used = await context.PlannerTasks.AnyAsync(
                task => task.CategoryId == id, cancellationToken);
            if (used)
            {
                throw new PlannerValidationException(
                    "id", "Najpierw odłącz sprawy od kategorii.");
            }

            _ = context.PlannerCategories.Remove(entity);
            _ = await context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns the account's tasks that match a named filter plus optional list, category and
    /// priority restrictions, sorted for display.
    /// </summary>
    public async Task<IReadOnlyList<PlannerTaskListItem>> ListTasksAsync(
        string filter,
        IReadOnlyCollection<long>? listIds = null,
        IReadOnlyCollection<long>? categoryIds = null,
        IReadOnlyCollection<string>? priorities = null,
        CancellationToken cancellationToken = default)
    {
        this.EnsureSession();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        // The filter compares against today's local calendar date, not the UTC date used for
        // stored timestamps.
        DateTime referenceDate = this.timeProvider.GetLocalNow().Date;
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            IQueryable<PlannerTask> query = context.PlannerTasks
                .AsNoTracking()
                .Where(task => task.OrganizationAccountId == accountId);
            // Only the idle filter is pushed into SQL, as tasks without a due date; every other
            // filter is applied in memory after loading the account's tasks.
            if (PlannerFilters.IsIdle(filter))
            {
                query = query.Where(static task => task.DueDate == null);
            }

            // Ordering by Id gives the in-memory steps a stable starting order before the final
            // sort.
            List<PlannerTask> candidates = await query
                .OrderBy(static task => task.Id)
                .ToListAsync(cancellationToken);
            // A null or empty collection means no restriction on that field; when listIds is not
            // empty, a task without a list is excluded, and the same holds for categories.
            List<PlannerTask> filtered = [.. candidates
                .Where(task => PlannerFilters.Matches(
                    filter, task.CompletedAt, task.DueDate, referenceDate))
                .Where(task => listIds is null || listIds.Count == 0
                    || (task.ListId is { } listId && listIds.Contains(listId)))
                .Where(task => categoryIds is null || categoryIds.Count == 0
                    || (task.CategoryId is { } categoryId
                        && categoryIds.Contains(categoryId)))
                .Where(task => priorities is null || priorities.Count == 0
                    || priorities.Contains(task.Priority))
                .OrderBy(task => task.DueDate is null ? 1 : 0)
                .ThenBy(task => task.DueDate)
                .ThenByDescending(task => PlannerPriorities.Rank(task.Priority))
                .ThenBy(task => task.Title)];

            // Names are looked up in dictionaries so each task row needs no join; an id missing
            // from a dictionary gives a null name.
            Dictionary<long, string> listNames = await context.PlannerLists.AsNoTracking()
                .ToDictionaryAsync(static list => list.Id, static list => list.Name, cancellationToken);
            Dictionary<long, string> categoryNames = await context.PlannerCategories.AsNoTracking()
                .ToDictionaryAsync(static category => category.Id, static category => category.Name, cancellationToken);
            // Transaction links are counted only for the tasks that passed the filters.
            long[] taskIds = [.. filtered.Select(static task => task.Id)];
            Dictionary<long, int> linkCounts = await context.PlannerTaskTransactions.AsNoTracking()
                .Where(link => taskIds.Contains(link.TaskId))
                .GroupBy(static link => link.TaskId)
                .Select(static group => new { group.Key, Count = group.Count() })
                .ToDictionaryAsync(static row => row.Key, static row => row.Count, cancellationToken);
            // Tasks with no linked transactions are absent from linkCounts and report 0.
            return [.. filtered.Select(task => new PlannerTaskListItem(
                task.Id,
                task.Title,
                task.ListId,
                task.ListId is { } listId ? listNames.GetValueOrDefault(listId) : null,
                task.CategoryId,
                task.CategoryId is { } categoryId ? categoryNames.GetValueOrDefault(categoryId) : null,
                task.Priority,
                PlannerPriorities.Label(task.Priority),
                task.DueDate,
                task.CompletedAt is not null,
                task.CompletedAt,
                task.RecurrenceKind,
                linkCounts.GetValueOrDefault(task.Id),
                task.DueTime,
                task.ProjectId,
                task.GoalId,
                task.AssetId))];
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Unlike the writing methods, a missing task or another account's task gives null here instead
    /// of a validation error.
    /// </summary>
    public async Task<PlannerTaskDetail?> GetTaskAsync(
        long id, CancellationToken cancellationToken = default)
    {
        this.EnsureSession();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerTask? entity = await context.PlannerTasks
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    candidate => candidate.Id == id && candidate.OrganizationAccountId == accountId,
                    cancellationToken);
            if (entity is null)
            {
                return null;
            }

            // The untracked entity is mapped with the same context, which stays open until the
            // mapping completes.
            return await this.MapDetailAsync(context, entity, cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    public async Task<PlannerTaskDetail> SaveTaskAsync(
        PlannerTaskDraft draft, CancellationToken cancellationToken = default)
    {
        // Edit rights and schema readiness are checked before any draft field is validated.
        AuthorizedEditor editor = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        string title = RequireName(draft.Title, "title");
        // Priority and recurrence kind are normalized before use, so the stored values come from
        // these results, not straight from the draft.
        string priority = NormalizePriority(draft.Priority);
        string recurrence = NormalizeRecurrence(draft.RecurrenceKind);
        // Intervals below 1 are clamped to 1: a draft interval of 0 or -3 is stored as 1, while 4
        // stays 4.
        int interval = draft.RecurrenceInterval < 1 ? 1 : draft.RecurrenceInterval;
        // An end date is kept only for a recurring kind; for a non-recurring task it is dropped
        // even if the draft supplied one.
        DateOnly? recurrenceEndDate = PlannerRecurrence.IsRecurring(recurrence)
            ? draft.RecurrenceEndDate
            : null;
        // Checked only when both dates are present; an end date equal to the due date passes, one
        // day earlier fails.
        if (recurrenceEndDate is { } end && draft.DueDate is { } start && end < start)
        {
            throw new PlannerValidationException(
                "recurrenceEndDate",
                "Koniec cyklu nie może być wcześniejszy niż termin.");
        }

        long accountId = this.RequireAccountId();
        DateTime now = this.timeProvider.GetUtcNow().UtcDateTime;
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            // Referenced list, category, financial category, project, goal and asset ids are
            // validated before the task is loaded or created, so invalid references stop the save
            // with nothing changed.
            await ValidateRefsAsync(
                context, draft.ListId, draft.CategoryId, draft.FinancialCategoryId,
                draft.ProjectId, draft.GoalId, draft.AssetId, cancellationToken);
            PlannerTask entity;
            // A draft with an Id updates that task of the current account; a draft without one
            // inserts a new task.
            if (draft.Id is { } id)
            {
                entity = await context.PlannerTasks.FirstOrDefaultAsync(
                    task => task.Id == id && task.OrganizationAccountId == accountId,
                    cancellationToken)
                    ?? throw new PlannerValidationException(
                        "id", "Sprawa nie istnieje.");
                entity.Title = title;
                entity.ListId = draft.ListId;
                entity.CategoryId = draft.CategoryId;
                entity.FinancialCategoryId = draft.FinancialCategoryId;
                entity.ProjectId = draft.ProjectId;
                entity.GoalId = draft.GoalId;
                entity.AssetId = draft.AssetId;
                entity.Priority = priority;
                entity.DueDate = draft.DueDate;
                // A time without a date is discarded, so a task never stores a DueTime while its
                // DueDate is null.
                entity.DueTime = draft.DueDate is null ? null : draft.DueTime;
                entity.Note = TrimOrNull(draft.Note);
                entity.RecurrenceKind = recurrence;
                entity.RecurrenceInterval = interval;
                entity.RecurrenceWeekdaysMask = draft.RecurrenceWeekdaysMask;
                entity.RecurrenceEndDate = recurrenceEndDate;
                entity.ReminderEnabled = draft.ReminderEnabled;
                entity.ReminderDaysBefore = draft.ReminderDaysBefore;
                // Edits leave SeriesId and UserId as they are, since neither is assigned on this
                // path.
                entity.UpdatedAt = now;
            }
            else
            {
                entity = new PlannerTask
                {
                    OrganizationAccountId = accountId,
                    UserId = editor.User.Id,
                    Title = title,
                    ListId = draft.ListId,
                    CategoryId = draft.CategoryId,
                    FinancialCategoryId = draft.FinancialCategoryId,
                    ProjectId = draft.ProjectId,
                    GoalId = draft.GoalId,
                    AssetId = draft.AssetId,
                    Priority = priority,
                    DueDate = draft.DueDate,
                    DueTime = draft.DueDate is null ? null : draft.DueTime,
                    Note = TrimOrNull(draft.Note),
                    RecurrenceKind = recurrence,
                    RecurrenceInterval = interval,
                    RecurrenceWeekdaysMask = draft.RecurrenceWeekdaysMask,
                    RecurrenceEndDate = recurrenceEndDate,
                    SeriesId = PlannerRecurrence.IsRecurring(recurrence)
                        ? Guid.NewGuid().ToString("N") : null,
                    ReminderEnabled = draft.ReminderEnabled,
                    ReminderDaysBefore = draft.ReminderDaysBefore,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _ = context.PlannerTasks.Add(entity);
            }

            // The save assigns the Id of a new task before it is mapped into the returned detail.
            _ = await context.SaveChangesAsync(cancellationToken);
            return await this.MapDetailAsync(context, entity, cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Deletes a task of the current account together with its transaction links and mail log
    /// entries.
    /// </summary>
    public async Task DeleteTaskAsync(long id, CancellationToken cancellationToken = default)
    {
        _ = this.authorization.RequireEdit();
        this.EnsureSchemaReady();
        long accountId = this.RequireAccountId();
        BranotoDbContext context = await this.dbContextFactory.CreateDbContextAsync(cancellationToken);

        try
        {
            PlannerTask entity = await context.PlannerTasks.FirstOrDefaultAsync(
                task => task.Id == id && task.OrganizationAccountId == accountId,
                cancellationToken)
                ?? throw new PlannerValidationException("id", "Sprawa nie istnieje.");
            // These rows are loaded with tracking, since RemoveRange only marks tracked entities
            // for deletion.
            List<PlannerTaskTransaction> links = await context.PlannerTaskTransactions
                .Where(link => link.TaskId == id)
                .ToListAsync(cancellationToken);
            context.PlannerTaskTransactions.RemoveRange(links);
            List<PlannerMailLog> logs = await context.PlannerMailLogs
                .Where(log => log.TaskId == id)
                .ToListAsync(cancellationToken);
            context.PlannerMailLogs.RemoveRange(logs);
            _ = context.PlannerTasks.Remove(entity);
            // One SaveChangesAsync call writes the link, log and task deletions together, so they
            // are sent as a single save rather than in separate steps.
            _ = await context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }
}
