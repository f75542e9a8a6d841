/*
 * Computes the set of module keys the current user may open, and answers single-module access
 * checks from that set. A missing or inactive user gets an empty set. Administrators get their
 * role's modules, with fallbacks. Other users need a resolved account and take modules from the
 * license's explicit list or from its plan. Every path then adds fixed modules, applies the
 * license add-on rule and drops menu modules the organisation has hidden. A new database context
 * is opened per call and queried without tracking, and all sets compare keys ordinally, so
 * matching is case-sensitive.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Security;

internal sealed class PermissionService : IPermissionService
{
    // Moduly usuniete z produktu: odfiltrowywane z wynikow rol, planow i licencji,
    // dzieki czemu nie trzeba migrowac seedu.
    private static readonly HashSet<string> RemovedModules = new(StringComparer.Ordinal)
        { "users", "billing_admin", "invoices_admin", "app_versions", "subscription" };

    // Moduly-dodatki zalezne od licencji.
    private static readonly HashSet<string> LicenseAddOnModules = new(StringComparer.Ordinal) { "gpw_alpha" };

    /// <summary>
    /// Only these keys are checked against the organisation's menu visibility; any other allowed
    /// module, such as notifications or admin_tools, is never hidden that way.
    /// </summary>
    private static readonly HashSet<string> MenuVisibilityModules = new(StringComparer.Ordinal)
    {
        "accounts",
        "finance",
        "assets",
        "portfolio_goals_manage",
        "invest",
        "projects",
        "planer",
        "rentals"
    };

    /// <summary>
    /// The context is not held; a new one is created from the factory on each
    /// GetAllowedModulesAsync call.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly IAccountContext _accountContext;
    private readonly ILicenseService _licenseService;
    private readonly IOrgMenuVisibilityService _menuVisibilityService;

    public PermissionService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        IAccountContext accountContext,
        ILicenseService licenseService,
        IOrgMenuVisibilityService menuVisibilityService)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _accountContext = accountContext;
        _licenseService = licenseService;
        _menuVisibilityService = menuVisibilityService;
    }

    public async Task<IReadOnlySet<string>> GetAllowedModulesAsync(CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser;

        // Status is compared case-insensitively, so "active" passes; any other status yields an
        // empty set, without even notifications.
        if (user is null || !string.Equals(user.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            return Empty();
        }

        // Read once and shared by the plan/license branch and the add-on check at the end.
        var license = await _licenseService.GetStatusAsync(cancellationToken);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        HashSet<string> modules;

        // Role "ADMIN" or "ADMINISTRATOR" in any letter case takes this branch.
        if (IsAdministrator(user))
        {
            modules = await ModulesForRoleAsync(context, "ADMINISTRATOR", cancellationToken);

            // Gdy brak seedu ROLE_MODULE dla roli administratora: najpierw rola ADMIN,
            // a w ostatecznosci wszystkie wlaczone moduly.
            if (modules.Count == 0)
            {
                modules = await ModulesForRoleAsync(context, "ADMIN", cancellationToken);
            }

            if (modules.Count == 0)
            {
                modules = await AllEnabledModulesAsync(context, cancellationToken);
            }
        }
        else
        {
            // Non-administrators need a resolved account; without one they get nothing, before any
            // license rule runs.
            var account = await _accountContext.ResolveAsync(cancellationToken);

            if (account is null)
            {
                return Empty();
            }

            // A valid license with a non-empty explicit list overrides the plan: a list of
            // finance, users and gpw_alpha, with only finance and gpw_alpha enabled, gives finance
            // and gpw_alpha, since users is a removed module.
            if (license.IsValid && license.ExplicitModules is { Count: > 0 })
            {
                var enabled = await AllEnabledModulesAsync(context, cancellationToken);
                modules = license.ExplicitModules.Where(enabled.Contains).Where(module => !RemovedModules.Contains(module))
                    .ToHashSet(StringComparer.Ordinal);
            }
            else
            {
                // Otherwise, including when the license is invalid, modules come from the plan
                // named by Sku.
                modules = await ModulesForPlanAsync(context, license.Sku, cancellationToken);

                if (modules.Count == 0 && !string.Equals(license.Sku, "PREMIUM", StringComparison.OrdinalIgnoreCase))
                {
                    // Plan bez seedu dostaje zestaw modulow planu PREMIUM.
                    modules = await ModulesForPlanAsync(context, "PREMIUM", cancellationToken);
                }
            }
        }

        // Zarzadzajacy kontem dostaje narzedzia administracyjne i funkcje globalne.
        if (_accountContext.Current?.CanManage == true)
        {
            // Added after the role, plan or license lookup, so managers get these whatever their
            // source set contained.
            modules.Add("admin_tools");
            modules.Add("global_functions");
        }

        // Powiadomienia dostepne dla kazdego aktywnego uzytkownika.
        modules.Add("notifications");

        // Order matters: add-ons are settled after the fixed modules, and menu hiding runs last so
        // it sees the final set.
        await ApplyLicenseAddOnPolicyAsync(modules, license, context, cancellationToken);
        return await ApplyMenuVisibilityAsync(modules, cancellationToken);
    }

    public async Task<bool> CanAccessAsync(
        string moduleKey,
        CancellationToken cancellationToken = default)
    {
        // Keys are trimmed but not case-folded, so " Finance " becomes "Finance" and still misses
        // a lowercase "finance".
        var normalized = moduleKey.Trim();

        if (normalized.Length == 0 || RemovedModules.Contains(normalized))
        {
            return false;
        }

        // Each check rebuilds the whole set, database queries included.
        var allowed = await GetAllowedModulesAsync(cancellationToken);

        return allowed.Contains(normalized);
    }

    private static async Task ApplyLicenseAddOnPolicyAsync(
        HashSet<string> modules,
        LicenseStatus license,
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        // Add-ons are decided here regardless of what earlier steps produced: an unlicensed add-on
        // is removed, a licensed one is kept only if its Modules row is enabled.
        foreach (var addOn in LicenseAddOnModules)
        {
            if (!await IsAddOnLicensedAsync(addOn, license, context, cancellationToken))
            {
                modules.Remove(addOn);
                continue;
            }

            // administratorOnly is true when an enabled Modules row exists for the add-on; that,
            // not the user's role, decides whether it stays.
            var administratorOnly = await context.Modules.AsNoTracking()
                .AnyAsync(x => x.ModuleKey == addOn && x.IsEnabled, cancellationToken);

            if (administratorOnly)
            {
                modules.Add(addOn);
            }
            else
            {
                modules.Remove(addOn);
            }
        }
    }

    private static async Task<bool> IsAddOnLicensedAsync(
        string addOn,
        LicenseStatus license,
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        // An invalid or unenforced license licenses no add-on, so administrators lose them too.
        if (!license.IsValid || !license.IsEnforced)
        {
            return false;
        }

        // Jawna lista modulow z licencji ma pierwszenstwo przed planem.
        if (license.ExplicitModules is { Count: > 0 })
        {
            return license.ExplicitModules.Contains(addOn, StringComparer.Ordinal);
        }

        // A blank Sku counts as PREMIUM here; ModulesForPlanAsync instead returns an empty set for
        // a blank code and relies on the caller's PREMIUM fallback.
        var normalizedPlan = string.IsNullOrWhiteSpace(license.Sku) ? "PREMIUM" : license.Sku.Trim().ToUpperInvariant();
        return await context.PlanModules.AsNoTracking()
            .AnyAsync(x => x.PlanCode == normalizedPlan && x.ModuleKey == addOn && x.Allowed, cancellationToken);
    }

    /// <summary>
    /// The join makes a role grant count only while the module itself is enabled; the role match is
    /// exact, so callers pass upper-case names.
    /// </summary>
    private static async Task<HashSet<string>> ModulesForRoleAsync(
        BranotoDbContext context,
        string role,
        CancellationToken cancellationToken) =>
        FilterRemoved(await (
                from roleModule in context.RoleModules.AsNoTracking()
                join module in context.Modules.AsNoTracking()
                    on roleModule.ModuleKey equals module.ModuleKey
                where roleModule.Role == role
                    && roleModule.Allowed
                    && module.IsEnabled
                select roleModule.ModuleKey)
            .ToListAsync(cancellationToken));

    private static async Task<HashSet<string>> ModulesForPlanAsync(
        BranotoDbContext context,
        string planCode,
        CancellationToken cancellationToken)
    {
        // An empty or whitespace plan code returns an empty set without a query.
        var normalizedPlan = planCode.Trim().ToUpperInvariant();

        if (normalizedPlan.Length == 0)
        {
            return Empty();
        }

        return FilterRemoved(await (
                from planModule in context.PlanModules.AsNoTracking()
                join module in context.Modules.AsNoTracking()
                    on planModule.ModuleKey equals module.ModuleKey
                where planModule.PlanCode == normalizedPlan
                    && planModule.Allowed
                    && module.IsEnabled
                select planModule.ModuleKey)
            .ToListAsync(cancellationToken));
    }

    private static async Task<HashSet<string>> AllEnabledModulesAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken) =>
        FilterRemoved(await context.Modules.AsNoTracking()
            .Where(module => module.IsEnabled)
            .Select(module => module.ModuleKey)
            .ToListAsync(cancellationToken));

    private static bool IsAdministrator(AuthenticatedUser user) =>
        string.Equals(user.Role, "ADMINISTRATOR", StringComparison.OrdinalIgnoreCase)
        || string.Equals(user.Role, "ADMIN", StringComparison.OrdinalIgnoreCase);

    private async Task<HashSet<string>> ApplyMenuVisibilityAsync(
        HashSet<string> modules,
        CancellationToken cancellationToken)
    {
        // Without a current account no menu filtering happens, so an administrator with no account
        // keeps every module.
        if (_accountContext.Current is null)
        {
            return modules;
        }

        // Works on a copy, leaving the caller's set unchanged; a module is dropped only if present
        // and reported not visible.
        var filtered = new HashSet<string>(modules, StringComparer.Ordinal);

        foreach (var module in MenuVisibilityModules)
        {
            if (filtered.Contains(module) && !await _menuVisibilityService.IsVisibleAsync(module, cancellationToken))
            {
                filtered.Remove(module);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Building the set also removes duplicate keys returned by the joins.
    /// </summary>
    private static HashSet<string> FilterRemoved(IEnumerable<string> modules) =>
        modules.Where(module => !RemovedModules.Contains(module)).ToHashSet(StringComparer.Ordinal);

    private static HashSet<string> Empty() => new(StringComparer.Ordinal);
}
