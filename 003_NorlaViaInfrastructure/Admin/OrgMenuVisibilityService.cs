/*
 * Stores which menu modules are visible for the active organization account. ModuleCatalog fixes
 * the set and order of module keys. GetAsync maps each catalog entry to its stored flag,
 * defaulting to visible, and IsVisibleAsync does the same for a single key. SetAsync lets only the
 * account owner write flags, inserting or updating a row for each catalog key present in its
 * input. When the account_menu_visibility table is missing, the read methods report every module
 * as visible while SetAsync throws.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class OrgMenuVisibilityService : IOrgMenuVisibilityService
{
    /// <summary>
    /// The catalog decides which keys GetAsync returns and which keys SetAsync will write. Each
    /// name is the display label placed into MenuVisibilityItem.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Name)> ModuleCatalog =
    [
        ("accounts", "Stan kont"),
        ("finance", "Finanse osobiste"),
        ("assets", "Majątek"),
        ("portfolio_goals_manage", "Cele portfela"),
        ("invest", "Inwestycje"),
        ("projects", "Projekty"),
        ("planer", "Planer"),
        ("rentals", "Wynajem")
    ];

    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IAccountContext _accountContext;

    public OrgMenuVisibilityService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IAccountContext accountContext)
    {
        _contextFactory = contextFactory;
        _accountContext = accountContext;
    }

    public async Task<IReadOnlyList<MenuVisibilityItem>> GetAsync(CancellationToken cancellationToken = default)
    {
        // Both GetAsync and SetAsync require an active organization account and throw without one.
        var account = _accountContext.Current
                      ?? throw new InvalidOperationException("Brak aktywnego konta organizacji.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "account_menu_visibility", cancellationToken))
        {
            return ModuleCatalog.Select(module => new MenuVisibilityItem(module.Key, module.Name, true)).ToList();
        }

        // Stored rows whose key is not in the catalog are loaded but never appear in the result.
        var rows = await context.AccountMenuVisibilities
            .AsNoTracking()
            .Where(row => row.OrganizationAccountId == account.AccountId)
            .ToDictionaryAsync(row => row.ModuleKey, row => row.Visible, cancellationToken);
        return ModuleCatalog.Select(module => new MenuVisibilityItem(
                module.Key,
                module.Name,
                !rows.TryGetValue(module.Key, out var visible) || visible))
            .ToList();
    }

    public async Task SetAsync(
        IReadOnlyDictionary<string, bool> visibility,
        CancellationToken cancellationToken = default)
    {
        var account = _accountContext.Current
                      ?? throw new InvalidOperationException("Brak aktywnego konta organizacji.");
        // Ownership is checked before any context is opened, so a non-owner causes no database
        // work.
        if (!account.IsOwner)
        {
            throw new UnauthorizedAccessException("Tylko właściciel może zmieniać widoczność menu.");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "account_menu_visibility", cancellationToken))
        {
            // Unlike the read methods, a write fails loudly when the table is absent, so settings
            // are never silently dropped.
            throw new InvalidOperationException("Tabela account_menu_visibility nie istnieje.");
        }

        foreach (var module in ModuleCatalog)
        {
            var key = module.Key;
            // Input keys outside the catalog are ignored, and catalog keys missing from the input
            // keep their stored value instead of being reset.
            if (!visibility.TryGetValue(key, out var visible))
            {
                continue;
            }

            // There is one query per supplied key. The rows are tracked, so changing Visible is
            // enough for the update to be saved.
            var row = await context.AccountMenuVisibilities.FirstOrDefaultAsync(
                candidate => candidate.OrganizationAccountId == account.AccountId && candidate.ModuleKey == key,
                cancellationToken);
            if (row is null)
            {
                context.AccountMenuVisibilities.Add(new AccountMenuVisibility
                {
                    OrganizationAccountId = account.AccountId,
                    ModuleKey = key,
                    Visible = visible
                });
            }
            else
            {
                row.Visible = visible;
            }
        }

        // All inserts and updates for the call are saved together in one SaveChanges.
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> IsVisibleAsync(string moduleKey, CancellationToken cancellationToken = default)
    {
        var account = _accountContext.Current;
        // No active account or a blank key means visible. A key not in the catalog is still looked
        // up as given.
        if (account is null || string.IsNullOrWhiteSpace(moduleKey))
        {
            return true;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "account_menu_visibility", cancellationToken))
        {
            return true;
        }

        var row = await context.AccountMenuVisibilities
            .AsNoTracking()
            .FirstOrDefaultAsync(
                candidate => candidate.OrganizationAccountId == account.AccountId && candidate.ModuleKey == moduleKey,
                cancellationToken);
        // A missing row means the module is visible.
        return row?.Visible ?? true;
    }
}
