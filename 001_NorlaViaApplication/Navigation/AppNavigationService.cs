/*
 * Builds the side menu from a fixed tree of entries and marks each entry as available and active
 * for one call. GetItemsAsync fetches the allowed module keys once and passes them down a
 * recursive Build, so every node is checked against the same set. A leaf is available when it has
 * no module key or when its key is in the set, and a group with children is available when any
 * child is. Active means the entry's route equals the given route, ignoring case.
 */
using NorlaVia.Application.Security;

namespace NorlaVia.Application.Navigation;

/// <summary>
/// Menu boczne: trasy ekranów okna głównego z kluczami modułów; dostępność według
/// <see cref="IPermissionService.GetAllowedModulesAsync"/> (wpisy bez modułu są zawsze dostępne).
/// </summary>
internal sealed class AppNavigationService(IPermissionService permissionService) : IAppNavigationService
{
    /// <summary>
    /// For leaves the Key is also the Route; groups carry a null Route and a null ModuleKey and
    /// hold their entries in Children, which is empty for leaves.
    /// </summary>
    private sealed record Entry(string Key, string Label, string? Route, string? ModuleKey, string Placement, Entry[] Children);

    /// <summary>
    /// Leaf factory: the route is stored as both Key and Route, and the placement defaults to main.
    /// </summary>
    private static Entry Item(string route, string label, string? module, string placement = "main") =>
        new(route, label, route, module, placement, []);

    /// <summary>
    /// Group factory: a group has no route and no module, so its availability comes only from its
    /// children.
    /// </summary>
    private static Entry Group(string key, string label, string placement, params Entry[] children) =>
        new(key, label, null, null, placement, children);

    /// <summary>
    /// Admin items pass footer themselves, because Item defaults to main and does not inherit the
    /// group's placement. Entries with a null module, such as the dashboard, license and help, stay
    /// available to every user.
    /// </summary>
    private static readonly Entry[] Menu =
    [
        Item("dashboard", "Pulpit", null),
        Group("finance", "Finanse", "main",
            Item("finance.summary", "Podsumowanie", "finance"),
            Item("finance.accounts", "Konta i karty", "finance"),
            Item("finance.categories", "Kategorie", "finance"),
            Item("finance.transactions", "Transakcje", "finance"),
            Item("finance.bank-import", "Import wyciągu", "finance"),
            Item("finance.budgets", "Budżety", "finance"),
            Item("finance.budget-rules", "Reguły budżetowe", "finance"),
            Item("finance.loans", "Kredyty", "finance"),
            Item("finance.monthly-status", "Stan miesięczny", "finance"),
            Item("finance.analysis", "Analiza finansów", "finance"),
            Item("finance.nbp-rates", "Kursy NBP", "finance")),
        Item("accounts.status", "Stan kont", "accounts"),
        Group("assets", "Majątek", "main",
            Item("assets.assets", "Majątek", "assets"),
            Item("assets.insurances", "Ubezpieczenia", "assets")),
        Group("invest", "Inwestycje", "main",
            Item("invest.invest", "Portfele", "invest"),
            Item("invest.calculators", "Kalkulatory", "invest")),
        Item("goals.goals", "Cele", "portfolio_goals_manage"),
        Item("projects.projects", "Projekty", "projects"),
        Item("planer.planer", "Planer", "planer"),
        Item("rentals.rentals", "Wynajem", "rentals"),
        Group("alpha", "GPW Alpha", "main",
            Item("alpha.activation", "Aktywacja", null),
            Item("alpha.dashboard", "Pulpit Alpha", "gpw_alpha"),
            Item("alpha.screener", "Skaner", "gpw_alpha"),
            Item("alpha.paper", "Portfel papierowy", "gpw_alpha"),
            Item("alpha.journal", "Dziennik decyzji", "gpw_alpha"),
            Item("alpha.backtest", "Backtest", "gpw_alpha"),
            Item("alpha.company", "Karta spółki", "gpw_alpha")),
        Group("admin", "Administracja", "footer",
            Item("admin.hub", "Organizacja i użytkownicy", "admin_tools", "footer"),
            Item("admin.security", "Bezpieczeństwo", null, "footer"),
            Item("admin.backup", "Kopie zapasowe", "admin_tools", "footer"),
            Item("admin.audit", "Dziennik audytu", "admin_tools", "footer"),
            Item("admin.notifications", "Powiadomienia", "notifications", "footer"),
            Item("admin.tools", "Diagnostyka", "admin_tools", "footer"),
            Item("admin.onboarding", "Pierwsze kroki", "admin_tools", "footer"),
            Item("config.contribution-limits", "Limity IKE/IKZE", "global_functions", "footer")),
        Item("updates", "Aktualizacje", null, "footer"),
        Item("license", "Licencja", null, "footer"),
        Item("help", "Pomoc", null, "footer"),
    ];

    /// <summary>
    /// Returns a new list on each call. Example: with allowed = {finance} and activeRoute =
    /// FINANCE.SUMMARY, the finance group is available through its children and finance.summary is
    /// active, while the assets group is unavailable because neither child's key is allowed.
    /// </summary>
    public async Task<IReadOnlyList<NavigationItem>> GetItemsAsync(string? activeRoute = null, CancellationToken cancellationToken = default)
    {
        var allowed = await permissionService.GetAllowedModulesAsync(cancellationToken);
        return Menu.Select(entry => Build(entry, allowed, activeRoute)).ToList();
    }

    /// <summary>
    /// Children are built first so the parent can derive its availability from theirs; a parent is
    /// not marked active when a child is, because the active check looks only at the entry's own
    /// route.
    /// </summary>
    private static NavigationItem Build(Entry entry, IReadOnlySet<string> allowed, string? activeRoute)
    {
        var children = entry.Children.Select(child => Build(child, allowed, activeRoute)).ToList();
        // The alpha group stays available even without gpw_alpha, because its activation item has
        // no module key.
        var available = children.Count > 0
            ? children.Any(child => child.IsAvailable)
            : entry.ModuleKey is null || allowed.Contains(entry.ModuleKey);
        // Groups never match because their Route is null, and a null activeRoute matches no entry.
        var active = entry.Route is not null && string.Equals(entry.Route, activeRoute, StringComparison.OrdinalIgnoreCase);
        return new NavigationItem(entry.Key, entry.Label, entry.Route, entry.ModuleKey, entry.Placement, available, active, children);
    }
}
