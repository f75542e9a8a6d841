/*
 * Manages projects and their plan items on top of an EF Core context factory. It reads a list
 * overview and single-project details, validates and saves drafts, creates projects from
 * templates, and deletes projects or items. Read paths gather projects, items and linked EXPENSE
 * transactions, load one FX rate book per call through TransactionFxConverter, and convert amounts
 * into the project's currency or the base currency before rounding to two places. Write paths
 * first demand edit rights, then turn the draft into a normalised copy, then apply it to a tracked
 * entity and save. Each public method opens its own context, so no tracked state is shared between
 * calls.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Projects;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Projects;

///
/// Planowanie EXPENSE, pozycje, szablony. Zapis wymaga uprawnień
/// z <see cref="IAuthorizationService"/>.
///
public sealed class ProjectService : IProjectService
{
    /// <summary>
    /// A new context is created per operation from this factory and disposed at the end of that
    /// operation, rather than one context being held for the service's lifetime.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly INbpRatesService nbpRatesService;
    private readonly IAccountScope accountScope;
    private readonly IUserSession userSession;
    private readonly TimeProvider timeProvider;
    private readonly IAuthorizationService authorization;
    /// <summary>
    /// Supplies the base currency and builds the rate book whose Convert turns amounts between
    /// currencies at a given date.
    /// </summary>
    private readonly TransactionFxConverter fxConverter;

    public ProjectService(IDbContextFactory<BranotoDbContext> dbContextFactory, INbpRatesService nbpRatesService, IAccountScope accountScope, IUserSession userSession, TimeProvider timeProvider, IAuthorizationService authorization, TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.nbpRatesService = nbpRatesService;
        this.accountScope = accountScope;
        this.userSession = userSession;
        this.timeProvider = timeProvider;
        this.authorization = authorization;
        this.fxConverter = fxConverter;
    }

    /// <summary>
    /// Probes both project tables with a one-row count. Any exception from either query is treated
    /// as the tables being absent, so callers get false rather than an error.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            await context.Projects.AsNoTracking().Take(1).CountAsync(cancellationToken);
            await context.ProjectItems.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the project list and totals. Each project's planned and spent figures are in its own
    /// currency, while the summary totals are converted to the base currency. When currencies
    /// differ, the summary is therefore not a plain sum of the list rows.
    /// </summary>
    public async Task<ProjectOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // Checked up front so that a missing table surfaces as a validation error on the schema
        // field, rather than as a database exception from the queries below.
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            throw new ProjectValidationException("schema", "Brak tabel projektów w bazie (projects / project_items).");
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Most recently updated first; Id breaks ties so the order is stable.
        var projects = await context.Projects
            .AsNoTracking()
            .OrderByDescending(project => project.UpdatedAt)
            .ThenByDescending(project => project.Id)
            .ToListAsync(cancellationToken);
        var projectIds = projects.Select(project => project.Id).ToList();
        var items = await context.ProjectItems
            .AsNoTracking()
            .Where(item => projectIds.Contains(item.ProjectId))
            .ToListAsync(cancellationToken);
        // Only EXPENSE transactions linked to one of the loaded projects count as spent. The
        // projection keeps just the fields that conversion needs.
        var spent = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.ProjectId.HasValue && projectIds.Contains(txn.ProjectId.Value) && txn.Type == "EXPENSE")
            .Select(txn => new { ProjectId = txn.ProjectId!.Value, txn.Currency, txn.TransactionDate, txn.Amount })
            .ToListAsync(cancellationToken);

        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var baseCurrency = fxConverter.BaseCurrency();
        var projectCurrency = projects.ToDictionary(project => project.Id, project => NormalizeCurrency(project.Currency));
        // Every rate that Convert asks for below is requested in one batch. This covers each
        // expense in its own currency and in its project's currency on the transaction date, each
        // item's currency today, and each project's currency today, which is used to convert
        // planned totals to the base currency.
        var rates = await fxConverter.LoadAsync(
            spent.SelectMany(row => (IEnumerable<(string Currency, DateOnly Date)>)new[]
            {
                (row.Currency, row.TransactionDate),
                (projectCurrency.GetValueOrDefault(row.ProjectId), row.TransactionDate),
            }).Concat(items.Select(item => (item.Currency, today))).Concat(projectCurrency.Values.Select(currency => (currency, today))),
            baseCurrency,
            cancellationToken);

        var plannedTotalAll = 0m;
        var spentTotalAll = 0m;
        var list = new List<ProjectListItem>();
        foreach (var project in projects)
        {
            var currency = projectCurrency[project.Id];
            var projectItems = items.Where(item => item.ProjectId == project.Id).ToList();
            // Planned comes from EXPENSE items. When that sum is zero or below, the budget total
            // is shown instead; for example, a project with only non-expense items and a budget of
            // 5000 shows a planned value of 5000.
            var planned = Round(PlannedExpense(projectItems, currency, rates, today));
            if (planned <= 0 && project.BudgetTotal is { } budget)
            {
                planned = Round(budget);
            }

            var completed = projectItems.Count(item => item.CompletedAt is not null);
            var totalItems = projectItems.Count;
            var spentRows = spent.Where(row => row.ProjectId == project.Id).ToList();
            // Spent is converted per transaction at that transaction's own date, so the same
            // amount can give different project totals depending on when it was booked.
            var spentProject = Round(spentRows.Sum(row => rates.Convert(row.Amount, row.Currency, currency, row.TransactionDate)));
            // The spent grand total sums unrounded conversions at transaction-date rates. Planned
            // is converted at today's rate, and both totals are rounded only once, in the summary.
            spentTotalAll += spentRows.Sum(row => rates.Convert(row.Amount, row.Currency, baseCurrency, row.TransactionDate));
            plannedTotalAll += rates.Convert(planned, currency, baseCurrency, today);

            // Completion share of items, to one decimal: 3 done out of 7 gives 300 / 7 = 42.857,
            // which rounds to 42.9. A project with no items reports 0 instead of dividing by zero.
            var percent = totalItems > 0 ? Math.Round((decimal)completed * 100 / totalItems, 1, MidpointRounding.AwayFromZero) : 0m;
            list.Add(new ProjectListItem(
                project.Id,
                project.Name,
                project.Status.ToUpperInvariant(),
                StatusLabel(project.Status),
                NormalizeCurrency(project.Currency),
                project.DateStart,
                project.DateEnd,
                planned,
                spentProject,
                totalItems,
                completed,
                percent));
        }

        // The active count compares against the upper-cased status stored in each list row, so a
        // stored "active" still counts.
        var summary = new ProjectSummary(
            list.Count,
            list.Count(item => item.Status == "ACTIVE"),
            Round(plannedTotalAll),
            Round(spentTotalAll),
            baseCurrency);

        return new ProjectOverview(list, summary);
    }

    /// <summary>
    /// Sums the planned amounts of EXPENSE items (matched case-insensitively), converted to the
    /// project currency at today's rate. A missing amount counts as 0, and an item without a
    /// currency is treated as already being in the project currency.
    /// </summary>
    private static decimal PlannedExpense(IEnumerable<ProjectItem> items, string projectCurrency, FxRateBook rates, DateOnly today) =>
        items.Where(item => string.Equals(item.Type, "EXPENSE", StringComparison.OrdinalIgnoreCase))
            .Sum(item => rates.Convert(item.PlannedAmount ?? 0m, item.Currency ?? projectCurrency, projectCurrency, today));

    /// <summary>
    /// Gathers what a project form needs: status and item type lists, currency options, active
    /// categories, active templates and the account's base currency.
    /// </summary>
    public async Task<ProjectFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var currencies = await LoadCurrencyOptionsAsync(cancellationToken);
        // The base currency comes from the currently selected organisation account. With no
        // account selected, or no value stored, PLN is used.
        var baseCurrency = accountScope.CurrentAccountId is { } accountId
            ? (await context.OrganizationAccounts.AsNoTracking()
                .Where(account => account.Id == accountId)
                .Select(account => account.BaseCurrency)
                .FirstOrDefaultAsync(cancellationToken) ?? "PLN")
            : "PLN";

        var categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive)
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .Select(category => new ProjectCategoryOption(category.Id, category.Name))
            .ToListAsync(cancellationToken);

        var templates = new List<ProjectTemplateOption>();
        // Templates are optional. If their tables cannot be queried, the form gets an empty
        // template list rather than an error.
        if (await IsTemplateSchemaReadyAsync(context, cancellationToken))
        {
            templates = await context.ProjectTemplates
                .AsNoTracking()
                .Where(template => template.IsActive)
                .OrderBy(template => template.SortOrder)
                .ThenBy(template => template.Name)
                .Select(template => new ProjectTemplateOption(template.Id, template.Name, template.Description))
                .ToListAsync(cancellationToken);
        }

        return new ProjectFormOptions(
            ProjectStatuses.All,
            ProjectItemTypes.All,
            currencies,
            categories,
            templates,
            baseCurrency.ToUpperInvariant());
    }

    /// <summary>
    /// Returns null when no project has the id; otherwise it returns a full detail built on the
    /// same context.
    /// </summary>
    public async Task<ProjectDetail> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var project = await context.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (project is null)
        {
            return null;
        }

        return await BuildDetailAsync(context, project, cancellationToken);
    }

    /// <summary>
    /// Creates or updates a project. The edit check runs first, then the account id is required and
    /// the draft is validated, and only then is a context opened. A draft with an Id updates that
    /// project and its TemplateId is not used. A draft with a TemplateId creates a project plus
    /// copied items. Any other draft creates a bare project.
    /// </summary>
    public async Task<ProjectDetail> SaveAsync(ProjectDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        var user = editor.User;
        var accountId = RequireAccountId();
        var validated = await ValidateProjectAsync(draft, cancellationToken);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = timeProvider.GetUtcNow().UtcDateTime;

        Project entity;
        if (validated.Id is { } id)
        {
            entity = await context.Projects.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                     ?? throw new ProjectValidationException("id", "Projekt nie istnieje.");
            ApplyProject(entity, validated, now);
            await context.SaveChangesAsync(cancellationToken);
        }
        else if (validated.TemplateId is { } templateId)
        {
            entity = await CreateFromTemplateAsync(context, accountId, user.Id, templateId, validated, now, cancellationToken);
        }
        else
        {
            // The initializer sets the owner, account and creation time. ApplyProject then copies
            // the remaining draft fields and the update time.
            entity = new Project
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                Name = validated.Name,
                Currency = validated.Currency,
                Status = validated.Status,
                CreatedAt = now,
                UpdatedAt = now,
            };
            ApplyProject(entity, validated, now);
            context.Projects.Add(entity);
            await context.SaveChangesAsync(cancellationToken);
        }

        // The result is reloaded through GetAsync on a fresh context, so it includes computed
        // totals, items and linked records.
        return await GetAsync(entity.Id, cancellationToken);
    }

    /// <summary>
    /// Deletion is refused while any transaction of any type still points at the project.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.Projects.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                     ?? throw new ProjectValidationException("id", "Projekt nie istnieje.");

        var hasTransactions = await context.FinancialTransactions.AsNoTracking()
            .AnyAsync(txn => txn.ProjectId == id, cancellationToken);
        if (hasTransactions)
        {
            throw new ProjectValidationException("id", "Projekt nie może być usunięty, ponieważ ma powiązane transakcje.");
        }

        // Plan items are removed explicitly along with the project, and both removals reach the
        // database in one SaveChanges call.
        var items = await context.ProjectItems.Where(item => item.ProjectId == id).ToListAsync(cancellationToken);
        context.ProjectItems.RemoveRange(items);
        context.Projects.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds or updates a plan item of the given project. It also sets the project's UpdatedAt in
    /// the same save, which moves the project to the top of the overview ordering.
    /// </summary>
    public async Task<ProjectItemDetail> SaveItemAsync(long projectId, ProjectItemDraft draft, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Read untracked only for its currency, which becomes the default item currency during
        // validation.
        var project = await context.Projects.AsNoTracking().FirstOrDefaultAsync(item => item.Id == projectId, cancellationToken)
                      ?? throw new ProjectValidationException("project_id", "Projekt nie istnieje.");
        var validated = await ValidateItemAsync(context, draft, project.Currency, cancellationToken);
        var now = timeProvider.GetUtcNow().UtcDateTime;

        ProjectItem entity;
        if (validated.Id is { } itemId)
        {
            // Matching on both ids means that an item id belonging to another project is reported
            // as not existing.
            entity = await context.ProjectItems.FirstOrDefaultAsync(item => item.Id == itemId && item.ProjectId == projectId, cancellationToken)
                     ?? throw new ProjectValidationException("id", "Pozycja planu nie istnieje.");
            ApplyItem(entity, validated, now);
        }
        else
        {
            entity = new ProjectItem
            {
                ProjectId = projectId,
                Type = validated.Type,
                Name = validated.Name,
                CreatedAt = now,
                UpdatedAt = now,
            };
            ApplyItem(entity, validated, now);
            context.ProjectItems.Add(entity);
        }

        // The project is loaded again, this time tracked, so that the UpdatedAt change is saved
        // together with the item.
        var parent = await context.Projects.FirstAsync(item => item.Id == projectId, cancellationToken);
        parent.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
        // The category name is looked up after saving, so the detail returned for a new item
        // carries the id assigned by the save.
        var categoryName = await ResolveCategoryNameAsync(context, entity.CategoryId, cancellationToken);
        return ToItemDetail(entity, categoryName);
    }

    /// <summary>
    /// Removes one item and sets the project's UpdatedAt if the project still exists. A missing
    /// project does not stop the removal.
    /// </summary>
    public async Task DeleteItemAsync(long projectId, long itemId, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.ProjectItems.FirstOrDefaultAsync(item => item.Id == itemId && item.ProjectId == projectId, cancellationToken)
                     ?? throw new ProjectValidationException("id", "Pozycja planu nie istnieje.");
        context.ProjectItems.Remove(entity);
        var parent = await context.Projects.FirstOrDefaultAsync(item => item.Id == projectId, cancellationToken);
        if (parent is not null)
        {
            parent.UpdatedAt = timeProvider.GetUtcNow().UtcDateTime;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Creates a project from an active template. A blank name or description in the draft falls
    /// back to the template's values.
    /// </summary>
    private static async Task<Project> CreateFromTemplateAsync(
        BranotoDbContext context,
        long accountId,
        int userId,
        int templateId,
        ProjectDraft validated,
        DateTime now,
        CancellationToken cancellationToken)
    {
        if (!await IsTemplateSchemaReadyAsync(context, cancellationToken))
        {
            throw new ProjectValidationException("template_id", "Szablony projektów są niedostępne.");
        }

        var template = await context.ProjectTemplates.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == templateId && item.IsActive, cancellationToken)
            ?? throw new ProjectValidationException("template_id", "Nie znaleziono aktywnego szablonu.");

        var name = string.IsNullOrWhiteSpace(validated.Name) ? template.Name : validated.Name;
        var description = string.IsNullOrWhiteSpace(validated.Description) ? template.Description : validated.Description;
        var entity = new Project
        {
            OrganizationAccountId = accountId,
            UserId = userId,
            Name = name!.Trim(),
            Description = NullIfEmpty(description),
            Currency = validated.Currency,
            BudgetTotal = validated.BudgetTotal,
            DateStart = validated.DateStart,
            DateEnd = validated.DateEnd,
            Status = validated.Status,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // Saved first so that entity.Id is filled in by the save, which the copied items need as
        // their ProjectId.
        context.Projects.Add(entity);
        await context.SaveChangesAsync(cancellationToken);

        // Template items are copied in template order. Each copy takes the new project's currency
        // and gets no category, planned date, link or completion time.
        var templateItems = await context.ProjectTemplateItems.AsNoTracking()
            .Where(item => item.TemplateId == templateId)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);

        foreach (var templateItem in templateItems)
        {
            context.ProjectItems.Add(new ProjectItem
            {
                ProjectId = entity.Id,
                Type = NormalizeItemType(templateItem.Type),
                Name = templateItem.Name,
                PlannedAmount = templateItem.PlannedAmount,
                Currency = entity.Currency,
                SortOrder = templateItem.SortOrder,
                Note = NullIfEmpty(templateItem.Note),
                CreatedAt = now,
                UpdatedAt = now,
            });
        }

        // The second save writes the copied items; the project itself already exists at this
        // point.
        await context.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Builds the detail view. Planned and spent use only EXPENSE records and are converted into
    /// the project currency, which here is also the target currency of the rate book, unlike the
    /// base currency used by the overview.
    /// </summary>
    private async Task<ProjectDetail> BuildDetailAsync(BranotoDbContext context, Project project, CancellationToken cancellationToken)
    {
        var items = await context.ProjectItems
            .AsNoTracking()
            .Where(item => item.ProjectId == project.Id)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);

        var expenses = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.ProjectId == project.Id && txn.Type == "EXPENSE")
            .Select(txn => new { txn.Currency, txn.TransactionDate, txn.Amount })
            .ToListAsync(cancellationToken);

        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        var currency = NormalizeCurrency(project.Currency);
        var rates = await fxConverter.LoadAsync(
            expenses.Select(row => (row.Currency, row.TransactionDate)).Concat(items.Select(item => (item.Currency, today))),
            currency,
            cancellationToken);

        var planned = Round(PlannedExpense(items, currency, rates, today));
        if (planned <= 0 && project.BudgetTotal is { } budget)
        {
            planned = Round(budget);
        }

        var spent = Round(expenses.Sum(row => rates.Convert(row.Amount, row.Currency, currency, row.TransactionDate)));

        // The linked list shows the 50 newest transactions of every type, while spent above covers
        // all EXPENSE transactions. The list and the spent figure are therefore built from
        // different row sets.
        var transactions = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.ProjectId == project.Id)
            .OrderByDescending(txn => txn.TransactionDate)
            .ThenByDescending(txn => txn.Id)
            .Take(50)
            .ToListAsync(cancellationToken);

        // Category names are fetched in one query per set of distinct ids. An id with no matching
        // category leaves the name null.
        var categoryIds = items.Where(item => item.CategoryId.HasValue).Select(item => item.CategoryId!.Value).Distinct().ToList();
        var categories = await context.FinancialCategories.AsNoTracking()
            .Where(category => categoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        var txnCategoryIds = transactions.Where(txn => txn.CategoryId.HasValue).Select(txn => txn.CategoryId!.Value).Distinct().ToList();
        var txnCategories = await context.FinancialCategories.AsNoTracking()
            .Where(category => txnCategoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        // All completed planner tasks of the project, newest completion first.
        var completedTasks = await context.PlannerTasks.AsNoTracking()
            .Where(task => task.ProjectId == project.Id && task.CompletedAt != null)
            .OrderByDescending(task => task.CompletedAt)
            .ThenByDescending(task => task.Id)
            .ToListAsync(cancellationToken);

        return new ProjectDetail(
            project.Id,
            project.Name,
            project.Description,
            NormalizeCurrency(project.Currency),
            project.BudgetTotal,
            project.DateStart,
            project.DateEnd,
            project.Status.ToUpperInvariant(),
            planned,
            spent,
            items.Count,
            items.Count(item => item.CompletedAt is not null),
            items.Select(item => ToItemDetail(item, item.CategoryId is { } cid && categories.TryGetValue(cid, out var category) ? category : null)).ToList(),
            transactions.Select(txn => new ProjectLinkedTransaction(
                txn.Id,
                txn.TransactionDate,
                txn.Type,
                txn.Amount,
                txn.Currency,
                txn.Payee,
                txn.Description,
                txn.CategoryId is { } txnCategoryId && txnCategories.TryGetValue(txnCategoryId, out var txnCategoryName) ? txnCategoryName : null)).ToList(),
            completedTasks.Select(task => new PlannerCompletedTaskLink(
                task.Id,
                task.Title,
                task.CompletedAt!.Value,
                task.DueDate,
                PlannerPriorities.Label(task.Priority))).ToList());
    }

    /// <summary>
    /// Returns a normalised copy of the draft, or throws a ProjectValidationException naming the
    /// field at fault. An empty name passes only when a template is chosen, because the template's
    /// name is used in that case.
    /// </summary>
    private async Task<ProjectDraft> ValidateProjectAsync(ProjectDraft draft, CancellationToken cancellationToken)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0 && !draft.TemplateId.HasValue)
        {
            throw new ProjectValidationException("name", "Nazwa jest wymagana.");
        }

        if (name.Length > 160)
        {
            throw new ProjectValidationException("name", "Nazwa jest zbyt długa (max 160).");
        }

        // Currency is normalised first: " usd " becomes "USD", while a code that is not three
        // characters long, such as "EU", becomes "PLN" before being checked against the option
        // list.
        var currency = NormalizeCurrency(draft.Currency);
        var currencyOptions = await LoadCurrencyOptionsAsync(cancellationToken);
        // The option list holds at least PLN on every path of LoadCurrencyOptionsAsync, so this
        // membership check always runs.
        if (currencyOptions.Count > 0 && currencyOptions.All(option => option.Code != currency))
        {
            throw new ProjectValidationException("currency", "Waluta spoza słownika walut.");
        }

        // A missing status defaults to DRAFT, and the value is stored upper-cased.
        var status = (draft.Status ?? "DRAFT").Trim().ToUpperInvariant();
        if (!ProjectStatuses.All.Contains(status, StringComparer.OrdinalIgnoreCase))
        {
            throw new ProjectValidationException("status", "Nieprawidłowy status.");
        }

        if (draft.BudgetTotal is { } budget && budget < 0)
        {
            throw new ProjectValidationException("budget_total", "Budżet nie może być ujemny.");
        }

        // Id, TemplateId, budget and dates pass through unchanged from the draft.
        return draft with
        {
            Name = name,
            Description = NullIfEmpty(draft.Description),
            Currency = currency,
            Status = status,
        };
    }

    /// <summary>
    /// Normalises an item draft. The type defaults to EXPENSE and must be a known item type. A
    /// category id of zero or below means no category, and a blank currency falls back to the
    /// project's currency.
    /// </summary>
    private static async Task<ProjectItemDraft> ValidateItemAsync(BranotoDbContext context, ProjectItemDraft draft, string projectCurrency, CancellationToken cancellationToken)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            throw new ProjectValidationException("name", "Nazwa pozycji jest wymagana.");
        }

        if (name.Length > 160)
        {
            throw new ProjectValidationException("name", "Nazwa pozycji jest zbyt długa (max 160).");
        }

        var type = NormalizeItemType(draft.Type);
        if (draft.PlannedAmount is { } amount && amount < 0)
        {
            throw new ProjectValidationException("planned_amount", "Kwota planowana nie może być ujemna.");
        }

        // For example, 0 or -1 becomes null, so a client can send 0 for "no category" without
        // failing the existence check below.
        int? categoryId = draft.CategoryId is > 0 ? draft.CategoryId : null;
        if (categoryId is { } catId
            && !await context.FinancialCategories.AsNoTracking().AnyAsync(category => category.Id == catId, cancellationToken))
        {
            throw new ProjectValidationException("category_id", "Wybrana kategoria nie istnieje.");
        }

        var currency = string.IsNullOrWhiteSpace(draft.Currency) ? NormalizeCurrency(projectCurrency) : NormalizeCurrency(draft.Currency);
        return draft with { Name = name, Type = type, CategoryId = categoryId, Currency = currency, Note = NullIfEmpty(draft.Note), Link = NullIfEmpty(draft.Link) };
    }

    /// <summary>
    /// Copies every editable draft field onto the entity. The draft must already be validated,
    /// since nothing is checked here.
    /// </summary>
    private static void ApplyProject(Project entity, ProjectDraft draft, DateTime now)
    {
        entity.Name = draft.Name;
        entity.Description = draft.Description;
        entity.Currency = draft.Currency;
        entity.BudgetTotal = draft.BudgetTotal;
        entity.DateStart = draft.DateStart;
        entity.DateEnd = draft.DateEnd;
        entity.Status = draft.Status;
        entity.UpdatedAt = now;
    }

    /// <summary>
    /// CompletedAt is taken from the draft as is, so saving a draft without it clears an item's
    /// completion.
    /// </summary>
    private static void ApplyItem(ProjectItem entity, ProjectItemDraft draft, DateTime now)
    {
        entity.Type = draft.Type;
        entity.Name = draft.Name;
        entity.PlannedAmount = draft.PlannedAmount;
        entity.PlannedDate = draft.PlannedDate;
        entity.CategoryId = draft.CategoryId;
        entity.Currency = draft.Currency;
        entity.SortOrder = draft.SortOrder;
        entity.Note = draft.Note;
        entity.Link = draft.Link;
        entity.CompletedAt = draft.CompletedAt;
        entity.UpdatedAt = now;
    }

    /// <summary>
    /// The type is upper-cased for display. The category name is supplied by the caller, since the
    /// item only holds the id.
    /// </summary>
    private static ProjectItemDetail ToItemDetail(ProjectItem item, string categoryName) =>
        new(
            item.Id,
            item.Type.ToUpperInvariant(),
            item.Name,
            item.PlannedAmount,
            item.PlannedDate,
            item.CategoryId,
            categoryName,
            item.Currency,
            item.SortOrder,
            item.Note,
            item.Link,
            item.CompletedAt);

    /// <summary>
    /// A null id returns null without a query; an id with no matching category also yields null.
    /// </summary>
    private static async Task<string> ResolveCategoryNameAsync(BranotoDbContext context, int? categoryId, CancellationToken cancellationToken)
    {
        if (categoryId is not { } id)
        {
            return null;
        }

        return await context.FinancialCategories.AsNoTracking()
            .Where(category => category.Id == id)
            .Select(category => category.Name)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Builds currency choices from the NBP rates dictionary, placing PLN first when the dictionary
    /// lacks it. If the rates schema is missing, the lookup throws, or nothing is left, the list is
    /// just PLN.
    /// </summary>
    private async Task<IReadOnlyList<ProjectCurrencyOption>> LoadCurrencyOptionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!await nbpRatesService.IsSchemaReadyAsync(cancellationToken))
            {
                return new[] { new ProjectCurrencyOption("PLN", "Polski złoty") };
            }

            var rates = await nbpRatesService.GetDictionaryAsync(cancellationToken);
            var options = rates
                .Select(rate => new ProjectCurrencyOption(rate.Code.ToUpperInvariant(), rate.CurrencyName))
                .Where(option => !string.IsNullOrWhiteSpace(option.Code))
                .ToList();

            if (options.All(option => option.Code != "PLN"))
            {
                options.Insert(0, new ProjectCurrencyOption("PLN", "Polski złoty"));
            }

            return options.Count == 0 ? new[] { new ProjectCurrencyOption("PLN", "Polski złoty") } : options;
        }
        catch
        {
            return new[] { new ProjectCurrencyOption("PLN", "Polski złoty") };
        }
    }

    /// <summary>
    /// Same probe as IsSchemaReadyAsync, applied to the template tables on an existing context.
    /// </summary>
    private static async Task<bool> IsTemplateSchemaReadyAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            await context.ProjectTemplates.AsNoTracking().Take(1).CountAsync(cancellationToken);
            await context.ProjectTemplateItems.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unknown statuses are shown as stored rather than mapped to a label.
    /// </summary>
    private static string StatusLabel(string status) => status.ToUpperInvariant() switch
    {
        "DRAFT" => "Szkic",
        "ACTIVE" => "Aktywny",
        "COMPLETED" => "Ukończony",
        "CANCELLED" => "Anulowany",
        _ => status,
    };

    /// <summary>
    /// Null becomes EXPENSE. Any other value is trimmed and upper-cased, then rejected with an
    /// error on the type field unless it appears in ProjectItemTypes.All.
    /// </summary>
    private static string NormalizeItemType(string type)
    {
        var normalized = (type ?? "EXPENSE").Trim().ToUpperInvariant();
        if (!ProjectItemTypes.All.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            throw new ProjectValidationException("type", "Nieprawidłowy typ pozycji.");
        }

        return normalized;
    }

    /// <summary>
    /// Null, blank or any length other than three characters falls back to PLN. The code is not
    /// checked against a list here.
    /// </summary>
    private static string NormalizeCurrency(string currency)
    {
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return normalized.Length == 3 ? normalized : "PLN";
    }

    /// <summary>
    /// " note " becomes "note"; null, empty or whitespace-only input becomes null.
    /// </summary>
    private static string NullIfEmpty(string value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Half-cents round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Read paths only require a signed-in user, while write paths go through
    /// authorization.RequireEdit instead.
    /// </summary>
    private AuthenticatedUser EnsureSession() =>
        userSession.CurrentUser ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");

    /// <summary>
    /// New projects are tied to this account id, so SaveAsync fails before validation if no account
    /// is selected.
    /// </summary>
    private long RequireAccountId() =>
        accountScope.CurrentAccountId ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");
}
