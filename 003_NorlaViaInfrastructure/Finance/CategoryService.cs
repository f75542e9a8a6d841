/*
 * Manages financial categories: a two-level tree of roots and subcategories, each with an
 * upper-case Kind. Every call creates its own short-lived DbContext from the factory. Reads go
 * through ListAsync, which loads all category and account rows, orders them with OrderAsTree and
 * maps them to list items; GetAsync reuses it. The write methods first call RequireEdit, then
 * change rows, and end by calling AutosortAsync, which rewrites SortOrder for a whole Kind as 10,
 * 20, 30 in tree order. SaveAsync, DeleteAsync and SeedDefaultsAsync wrap the write and the
 * resequencing in one database transaction, but AddFromTemplatesAsync saves without one.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>CRUD kategorii na bieżącym koncie organizacyjnym.</summary>
public sealed class CategoryService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountScope accountScope,
    IAuthorizationService authorization) : ICategoryService
{
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory = dbContextFactory;
    private readonly IAccountScope _accountScope = accountScope;
    private readonly IAuthorizationService _authorization = authorization;

    /// <summary>
    /// Returns categories in tree order, each with its parent's name and its default account's name
    /// and currency. Passing a null, blank or unrecognised kind returns every category.
    /// </summary>
    public async Task<IReadOnlyList<CategoryListItem>> ListAsync(string? kind = null, CancellationToken cancellationToken = default)
    {
        // Only checks that an account is selected; the queries below carry no account filter of
        // their own.
        EnsureScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // All rows are loaded into memory because the parent lookup and the tree ordering both
        // need the full set.
        var items = await context.FinancialCategories.AsNoTracking().ToListAsync(cancellationToken);

        // Account currency is normalised here, so " usd" becomes "USD", and a blank currency
        // becomes null rather than an empty string.
        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Select(account => new { account.Id, account.Name, account.Currency })
            .ToDictionaryAsync(account => account.Id, account => new
            {
                account.Name,
                Currency = string.IsNullOrWhiteSpace(account.Currency)
                    ? null
                    : account.Currency.Trim().ToUpperInvariant()
            }, cancellationToken);

        // Built from the unfiltered list, so a parent name resolves even when the kind filter is
        // applied.
        var byId = items.ToDictionary(category => category.Id);
        IEnumerable<FinancialCategory> filtered = items;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // For example, "expense " becomes "EXPENSE". The filter applies only if that value is
            // in CategoryKinds.All; any other value silently leaves the list unfiltered.
            var normalized = kind.Trim().ToUpperInvariant();
            if (CategoryKinds.All.Contains(normalized, StringComparer.Ordinal))
            {
                filtered = filtered.Where(category => string.Equals(category.Kind, normalized, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Uses the default preferSortOrder: true, so the list follows the stored SortOrder values.
        var ordered = OrderAsTree(filtered);

        return ordered.Select(category =>
        {
            string? defaultAccountName = null;
            string? defaultAccountCurrency = null;
            // A missing id, or an account id that is not in the dictionary, leaves both account
            // fields null.
            if (category.DefaultFinancialAccountId is { } accountId && accounts.TryGetValue(accountId, out var account))
            {
                defaultAccountName = account.Name;
                defaultAccountCurrency = account.Currency;
            }

            return Map(category,
                category.ParentId is { } parentId && byId.TryGetValue(parentId, out var parent) ? parent.Name : null,
                defaultAccountName,
                defaultAccountCurrency);
        }).ToList();
    }

    /// <summary>
    /// Builds the full list and then picks one item from it. Returns null when the id is not
    /// present.
    /// </summary>
    public async Task<CategoryListItem?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        var all = await ListAsync(null, cancellationToken);
        return all.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Creates a category when draft.Id is null or not positive; otherwise updates the existing
    /// row. Returns the saved row as ListAsync would show it.
    /// </summary>
    public async Task<CategoryListItem> SaveAsync(CategoryDraft draft, CancellationToken cancellationToken = default)
    {
        // Authorization is checked before any database work. RequireEdit also supplies the user
        // recorded as the owner of new rows.
        var editor = _authorization.RequireEdit();
        int userId = editor.User.Id;
        // If no account is selected, Nullable.Value throws InvalidOperationException here.
        long orgId = _accountScope.CurrentAccountId!.Value;

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Validation runs before the row is loaded, so an invalid draft fails even when its id
        // does not exist.
        var validated = await ValidateAsync(context, draft, cancellationToken);

        var now = DateTime.UtcNow;
        FinancialCategory entity;
        if (draft.Id is > 0)
        {
            entity = await context.FinancialCategories.FirstOrDefaultAsync(category => category.Id == draft.Id.Value, cancellationToken)
                ?? throw new FinanceValidationException("id", "Nie znaleziono kategorii.");
            // UserId, OrganizationAccountId, CreatedAt and SortOrder are left unchanged on update;
            // AutosortAsync rewrites SortOrder afterwards.
            entity.ParentId = validated.ParentId;
            entity.DefaultFinancialAccountId = validated.DefaultFinancialAccountId;
            entity.Kind = validated.Kind;
            entity.Name = validated.Name;
            entity.IsActive = validated.IsActive;
            entity.IsFixedMonthlyCost = validated.IsFixedMonthlyCost;
            entity.UpdatedAt = now;
        }
        else
        {
            // SortOrder 0 is only a placeholder: the autosort pass below assigns the real
            // position.
            entity = new FinancialCategory
            {
                ParentId = validated.ParentId,
                DefaultFinancialAccountId = validated.DefaultFinancialAccountId,
                Kind = validated.Kind,
                Name = validated.Name,
                SortOrder = 0,
                IsActive = validated.IsActive,
                IsFixedMonthlyCost = validated.IsFixedMonthlyCost,
                UserId = userId,
                OrganizationAccountId = orgId,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.FinancialCategories.Add(entity);
        }

        // The sort pass runs in the same transaction as the write, so a failed save leaves no
        // partially resequenced sort order behind.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        // This first save must come before AutosortAsync, because that method queries the
        // database, and a new row that has not been saved would not be returned or resequenced.
        await context.SaveChangesAsync(cancellationToken);
        // Only the category's new Kind is resequenced.
        await AutosortAsync(context, validated.Kind, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Reads through a fresh context after the commit, so the result shows the final SortOrder
        // and the joined names.
        return (await GetAsync(entity.Id, cancellationToken))!;
    }

    /// <summary>
    /// The checks run in this order: the row exists, it has no children, no transaction uses it, no
    /// budget uses it. The first check that fails throws a FinanceValidationException keyed "id".
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var category = await context.FinancialCategories.FirstOrDefaultAsync(row => row.Id == id, cancellationToken)
            ?? throw new FinanceValidationException("id", "Nie znaleziono kategorii.");
        // The kind is captured before removal, because AutosortAsync needs it after the entity is
        // deleted.
        var kind = category.Kind.ToUpperInvariant();

        var hasChildren = await context.FinancialCategories.AnyAsync(row => row.ParentId == id, cancellationToken);
        if (hasChildren)
        {
            throw new FinanceValidationException("id", "Nie można usunąć kategorii z podkategoriami.");
        }

        var inUse = await context.FinancialTransactions.AnyAsync(txn => txn.CategoryId == id, cancellationToken);
        if (inUse)
        {
            throw new FinanceValidationException("id", "Kategoria jest używana w transakcjach.");
        }

        var usedInBudget = await context.Budgets.AnyAsync(budget => budget.CategoryId == id, cancellationToken);
        if (usedInBudget)
        {
            throw new FinanceValidationException("id", "Kategoria jest używana w budżecie.");
        }

        // The remaining categories of this kind are resequenced in the same transaction as the delete.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        context.FinancialCategories.Remove(category);
        // Saved before sorting so the deleted row is no longer returned by AutosortAsync's query,
        // and the positions close up with no gap.
        await context.SaveChangesAsync(cancellationToken);
        await AutosortAsync(context, kind, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Seeds categories only when the category query returns no rows. Otherwise it returns a
    /// failure result with reason "categories_not_empty" and writes nothing.
    /// </summary>
    public async Task<CategorySeedResult> SeedDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        int userId = editor.User.Id;
        long orgId = _accountScope.CurrentAccountId!.Value;

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        if (await context.FinancialCategories.AnyAsync(cancellationToken))
        {
            return new CategorySeedResult(false, "categories_not_empty");
        }

        // Templates are sorted by Kind, SortOrder and Name. Their SortOrder values are copied as
        // given, but the autosort at the end replaces them.
        var templates = await context.CategoryTemplates
            .OrderBy(template => template.Kind)
            .ThenBy(template => template.SortOrder)
            .ThenBy(template => template.Name)
            .ToListAsync(cancellationToken);
        if (templates.Count == 0)
        {
            // Seeding with an empty template table is treated as an error, not as a successful
            // no-op.
            throw new FinanceValidationException("seed", "Brak szablonów kategorii w systemie.");
        }

        var now = DateTime.UtcNow;
        var templateIdToCategoryId = new Dictionary<int, int>();

        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        foreach (var template in templates.Where(template => template.ParentId is null))
        {
            var category = new FinancialCategory
            {
                UserId = userId,
                OrganizationAccountId = orgId,
                ParentId = null,
                DefaultFinancialAccountId = null,
                Kind = template.Kind.ToUpperInvariant(),
                Name = template.Name,
                SortOrder = template.SortOrder,
                IsActive = true,
                IsFixedMonthlyCost = template.IsFixedMonthlyCost,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.FinancialCategories.Add(category);
            // Each root is saved on its own so its database id is available for the
            // template-to-category map used by the subcategory pass.
            await context.SaveChangesAsync(cancellationToken);
            templateIdToCategoryId[template.Id] = category.Id;
        }

        // Only subcategories whose root template was created in this pass.
        foreach (var template in templates.Where(template => template.ParentId is not null))
        {
            // Subcategories whose parent template is itself a subcategory find no entry in the map
            // and are skipped.
            if (templateIdToCategoryId.TryGetValue(template.ParentId!.Value, out var parentId))
            {
                context.FinancialCategories.Add(new FinancialCategory
                {
                    UserId = userId,
                    OrganizationAccountId = orgId,
                    ParentId = parentId,
                    DefaultFinancialAccountId = null,
                    Kind = template.Kind.ToUpperInvariant(),
                    Name = template.Name,
                    SortOrder = template.SortOrder,
                    IsActive = true,
                    IsFixedMonthlyCost = template.IsFixedMonthlyCost,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
        }

        await context.SaveChangesAsync(cancellationToken);

        // Both kinds are resequenced because seeded templates can belong to either one.
        await AutosortAsync(context, "INCOME", cancellationToken);
        await AutosortAsync(context, "EXPENSE", cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return new CategorySeedResult(true, null);
    }

    /// <summary>
    /// Lists every template with its parent's name, and flags root templates whose Kind and Name
    /// already match an existing root category.
    /// </summary>
    public async Task<IReadOnlyList<CategoryTemplateItem>> ListTemplatesAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var templates = await context.CategoryTemplates.AsNoTracking()
            .ToListAsync(cancellationToken);
        var byId = templates.ToDictionary(template => template.Id);

        // "Already added" = this tenant has a root of the same Kind + Name.
        var existingRoots = await context.FinancialCategories.AsNoTracking()
            .Where(category => category.ParentId == null)
            .Select(category => new { category.Name, category.Kind })
            .ToListAsync(cancellationToken);
        // The key is the upper-case kind, a NUL separator and the name, compared ordinally. For
        // example, a root "Food" of kind "expense" gives "EXPENSE\0Food". The name comparison is
        // case-sensitive.
        var existingRootKeys = existingRoots
            .Select(row => row.Kind.ToUpperInvariant() + "\0" + row.Name)
            .ToHashSet(StringComparer.Ordinal);

        return templates
            .OrderBy(template => template.Kind)
            .ThenBy(template => template.SortOrder)
            .ThenBy(template => template.Name)
            .Select(template =>
        {
            var kind = template.Kind.ToUpperInvariant();
            var parentName = template.ParentId is { } parentId && byId.TryGetValue(parentId, out var parent)
                ? parent.Name
                : null;
            // Subcategory templates are never flagged; only roots are compared.
            var alreadyAdded = template.ParentId is null && existingRootKeys.Contains(kind + "\0" + template.Name);
            return new CategoryTemplateItem(
                template.Id, kind, template.ParentId, template.Name, template.SortOrder,
                template.IsFixedMonthlyCost, parentName, alreadyAdded);
        }).ToList();
    }

    /// <summary>
    /// Creates categories from the chosen templates, reusing any matching category instead of
    /// duplicating it. Returns counts of rows added and of templates skipped because a match
    /// already existed.
    /// </summary>
    public async Task<CategoryFromTemplatesResult> AddFromTemplatesAsync(
        IReadOnlyList<int> templateIds, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        int userId = editor.User.Id;
        long orgId = _accountScope.CurrentAccountId!.Value;

        // Ids of zero or below and repeated ids are dropped. If nothing remains, it returns (0, 0)
        // before opening a context.
        var requested = templateIds.Where(id => id > 0).Distinct().ToList();
        if (requested.Count == 0)
        {
            return new CategoryFromTemplatesResult(0, 0);
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var allTemplates = await context.CategoryTemplates.ToDictionaryAsync(template => template.Id, cancellationToken);

        // Pull in the parent template of every requested subcategory — a lone
        // subcategory would otherwise lose its hierarchy.
        var chosen = new HashSet<int>();
        // Ids that match no template are dropped here, before the parent closure runs.
        var pending = new Queue<int>(requested.Where(allTemplates.ContainsKey));
        while (pending.Count > 0)
        {
            var id = pending.Dequeue();
            // The chosen set both deduplicates the queue and stops repeated walks up the same
            // parent chain.
            if (!chosen.Add(id))
            {
                continue;
            }
            // Worked example: requesting subcategory template 7 whose parent is template 3 gives
            // queue [7]; 7 is chosen and 3 enqueued; then 3 is chosen. Both end up in the chosen
            // set.
            if (allTemplates[id].ParentId is { } parentTemplateId && !chosen.Contains(parentTemplateId))
            {
                pending.Enqueue(parentTemplateId);
            }
        }

        // Roots first, so every subcategory can resolve its parent.
        var orderedIds = new List<int>();
        var roots = chosen.Where(id => !allTemplates[id].ParentId.HasValue)
            .OrderBy(id => allTemplates[id].SortOrder).ThenBy(id => allTemplates[id].Name, StringComparer.Ordinal).ToList();
        // Subcategories are grouped by parent template id, then sorted by SortOrder and ordinal
        // name.
        var subs = chosen.Where(id => allTemplates[id].ParentId.HasValue)
            .OrderBy(id => allTemplates[id].ParentId).ThenBy(id => allTemplates[id].SortOrder).ThenBy(id => allTemplates[id].Name, StringComparer.Ordinal).ToList();
        orderedIds.AddRange(roots);
        orderedIds.AddRange(subs);

        var existing = await context.FinancialCategories.ToListAsync(cancellationToken);
        // Existing categories are keyed by name, kind and actual parent id. When the same key
        // occurs more than once, the first row's id is used.
        var existingByKey = existing
            .GroupBy(category => CategoryKey(category.Name, category.Kind, category.ParentId), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Id, StringComparer.Ordinal);

        var templateIdToCategoryId = new Dictionary<int, int>();
        var added = 0;
        var skipped = 0;
        var now = DateTime.UtcNow;

        foreach (var templateId in orderedIds)
        {
            var template = allTemplates[templateId];
            int? parentId = null;
            if (template.ParentId is { } parentTemplateId)
            {
                // Subcategory whose parent template was not resolved: never orphan it.
                if (!templateIdToCategoryId.TryGetValue(parentTemplateId, out var resolvedParentId))
                {
                    // Skipping (rather than creating a root) keeps the template's place in the
                    // hierarchy intact. Such a skip is counted neither as added nor as skipped.
                    continue;
                }
                parentId = resolvedParentId;
            }

            // The key uses the resolved database parent id, not the template parent id, so it
            // lines up with the keys of existing rows.
            var key = CategoryKey(template.Name, template.Kind, parentId);
            if (existingByKey.TryGetValue(key, out var existingId))
            {
                // A matched template still records its category id, so its subcategories attach
                // under the existing row.
                templateIdToCategoryId[templateId] = existingId;
                skipped++;
                continue;
            }

            var category = new FinancialCategory
            {
                UserId = userId,
                OrganizationAccountId = orgId,
                ParentId = parentId,
                DefaultFinancialAccountId = null,
                Kind = template.Kind.ToUpperInvariant(),
                Name = template.Name,
                SortOrder = template.SortOrder,
                IsActive = true,
                IsFixedMonthlyCost = template.IsFixedMonthlyCost,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.FinancialCategories.Add(category);
            // Saved at once to obtain the generated id, which later subcategories need as their
            // ParentId.
            await context.SaveChangesAsync(cancellationToken);
            templateIdToCategoryId[templateId] = category.Id;
            // Registering the new key makes a later template with the same name, kind and parent
            // count as skipped.
            existingByKey[key] = category.Id;
            added++;
        }

        await AutosortAsync(context, "INCOME", cancellationToken);
        await AutosortAsync(context, "EXPENSE", cancellationToken);
        // Each new category was already saved one at a time above; this save writes only the new
        // SortOrder values.
        await context.SaveChangesAsync(cancellationToken);

        return new CategoryFromTemplatesResult(added, skipped);
    }

    /// <summary>
    /// Resequences all categories of one Kind to 10, 20, 30, ... in tree order: roots by name,
    /// each followed by its children by name. The caller saves the changes.
    /// </summary>
    private static async Task AutosortAsync(BranotoDbContext context, string kind, CancellationToken cancellationToken)
    {
        // A kind outside CategoryKinds.All makes the method a silent no-op.
        kind = kind.Trim().ToUpperInvariant();
        if (!CategoryKinds.All.Contains(kind, StringComparer.Ordinal))
        {
            return;
        }

        // Every category row is loaded and then filtered in memory with a case-insensitive
        // comparison, so rows stored in any letter case are included. The rows come back tracked,
        // so the assignments below are persisted by the caller's save.
        var items = (await context.FinancialCategories.ToListAsync(cancellationToken))
            .Where(category => string.Equals(category.Kind, kind, StringComparison.OrdinalIgnoreCase));
        // preferSortOrder is false because SortOrder is the value being rewritten; the order comes
        // from names alone. Example: roots "Bills" and "Food", where Food has child "Snacks",
        // become Bills=10, Food=20, Snacks=30.
        var ordered = OrderAsTree(items, preferSortOrder: false);
        var sort = 1;
        foreach (var category in ordered)
        {
            category.SortOrder = sort * 10;
            // UpdatedAt is refreshed on every row of the kind, even those whose position did not
            // change.
            category.UpdatedAt = DateTime.UtcNow;
            sort++;
        }
    }

    /// <summary>
    /// Returns every input item exactly once: each root is followed directly by its own children,
    /// and rows that cannot be placed under a root are appended at the end.
    /// </summary>
    private static List<FinancialCategory> OrderAsTree(IEnumerable<FinancialCategory> source, bool preferSortOrder = true)
    {
        var items = source.ToList();
        // Name ties use culture-aware, case-insensitive comparison, so the order can depend on the
        // current culture. Id is the final tie-break, which keeps the order deterministic.
        var nameComparer = StringComparer.CurrentCultureIgnoreCase;
        List<FinancialCategory> Sort(IEnumerable<FinancialCategory> items)
        {
            // Kind is the first key, so when several kinds are listed together their groups do not
            // interleave. For example, EXPENSE sorts before INCOME under ordinal comparison.
            return (preferSortOrder
                ? items.OrderBy(category => category.Kind, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(category => category.SortOrder).ThenBy(category => category.Name, nameComparer).ThenBy(category => category.Id)
                : items.OrderBy(category => category.Kind, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(category => category.Name, nameComparer).ThenBy(category => category.Id))
                .ToList();
        }

        var roots = Sort(items.Where(category => category.ParentId is null));
        // Children are grouped by parent id and sorted inside each group with the same rules as
        // the roots.
        var children = items.Where(category => category.ParentId is not null).GroupBy(category => category.ParentId!.Value)
            .ToDictionary(group => group.Key, group => Sort(group));

        var merged = new List<FinancialCategory>(items.Count);
        var emitted = new HashSet<int>();
        foreach (var root in roots)
        {
            merged.Add(root); emitted.Add(root.Id);
            // Children are only attached under roots. A row whose parent is itself a child
            // therefore falls through to the leftover pass.
            if (children.TryGetValue(root.Id, out var childList))
            {
                foreach (var child in childList) { merged.Add(child); emitted.Add(child.Id); }
            }
        }

        // Orphan guard: children whose parent is outside this item set.
        foreach (var leftover in Sort(items.Where(category => !emitted.Contains(category.Id))))
        {
            merged.Add(leftover);
        }

        return merged;
    }

    /// <summary>
    /// Normalises the draft and checks it. It throws FinanceValidationException with a field key on
    /// the first rule that fails, and otherwise returns the cleaned values.
    /// </summary>
    private static async Task<ValidatedCategory> ValidateAsync(BranotoDbContext context, CategoryDraft draft, CancellationToken cancellationToken)
    {
        // A null kind defaults to "EXPENSE". The kind is trimmed and upper-cased before the
        // membership check.
        var kind = (draft.Kind ?? "EXPENSE").Trim().ToUpperInvariant();
        var name = draft.Name?.Trim() ?? string.Empty;
        // A parent or account id of zero or below is treated as "none".
        var parentId = draft.ParentId is > 0 ? draft.ParentId : null;
        var defaultAccountId = draft.DefaultFinancialAccountId is > 0 ? draft.DefaultFinancialAccountId : null;

        if (!CategoryKinds.All.Contains(kind, StringComparer.Ordinal))
        {
            throw new FinanceValidationException("kind", "Nieprawidłowy rodzaj kategorii.");
        }

        if (string.IsNullOrEmpty(name))
        {
            throw new FinanceValidationException("name", "Wymagana nazwa.");
        }

        // The 80-character limit applies after trimming.
        if (name.Length > 80)
        {
            throw new FinanceValidationException("name", "Nazwa może mieć maks. 80 znaków.");
        }

        if (draft.Id is > 0 && parentId == draft.Id)
        {
            throw new FinanceValidationException("parent_id", "Kategoria nie może być własnym rodzicem.");
        }

        if (defaultAccountId is not null)
        {
            var accountExists = await context.FinancialAccounts.AnyAsync(account => account.Id == defaultAccountId.Value, cancellationToken);
            if (!accountExists)
            {
                throw new FinanceValidationException("default_account_id", "Nie znaleziono konta domyślnego.");
            }
        }

        if (parentId is not null)
        {
            var parent = await context.FinancialCategories.FirstOrDefaultAsync(category => category.Id == parentId.Value, cancellationToken);
            if (parent is null)
            {
                throw new FinanceValidationException("parent_id", "Nie znaleziono kategorii nadrzędnej.");
            }

            // Only root categories may be parents, which keeps the tree at two levels.
            if (parent.ParentId is not null)
            {
                throw new FinanceValidationException("parent_id", "Rodzicem może być tylko kategoria główna.");
            }

            // The reverse rule: a category that already has children cannot itself become a child,
            // since that would create a third level.
            if (draft.Id is > 0 && await context.FinancialCategories.AnyAsync(category => category.ParentId == draft.Id.Value, cancellationToken))
            {
                throw new FinanceValidationException("parent_id", "Kategoria z podkategoriami nie może mieć rodzica.");
            }

            // The comparison ignores case, because stored kinds may differ in case from the
            // upper-cased draft kind.
            if (!string.Equals(parent.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                throw new FinanceValidationException("parent_id", "Rodzic musi mieć ten sam rodzaj (przychód/wydatek).");
            }
        }

        return new ValidatedCategory(parentId, defaultAccountId, kind, name, draft.IsActive, draft.IsFixedMonthlyCost);
    }

    /// <summary>
    /// Kind is upper-cased on output whatever case is stored in the row.
    /// </summary>
    private static CategoryListItem Map(FinancialCategory category, string? parentName, string? defaultAccountName, string? defaultAccountCurrency) => new(
        category.Id,
        category.ParentId,
        parentName,
        category.DefaultFinancialAccountId,
        defaultAccountName,
        defaultAccountCurrency,
        category.Kind.ToUpperInvariant(),
        category.Name,
        category.SortOrder,
        category.IsActive,
        category.IsFixedMonthlyCost);

    private void EnsureScope()
    {
        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// NUL separators keep the fields apart, so a name cannot run into the kind. For example,
    /// ("Food", "expense", null) gives "Food\0EXPENSE\0" and ("Food", "expense", 5) gives
    /// "Food\0EXPENSE\05". The name keeps its case.
    /// </summary>
    private static string CategoryKey(string name, string kind, int? parentId) =>
        $"{name}\0{kind.ToUpperInvariant()}\0{parentId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}";

    private sealed record ValidatedCategory(int? ParentId, int? DefaultFinancialAccountId, string Kind, string Name, bool IsActive, bool IsFixedMonthlyCost);
}
