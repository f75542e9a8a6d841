/*
 * Returns navigation items, with an optional active route string that defaults to null.
 */
namespace NorlaVia.Application.Navigation;

public interface IAppNavigationService
{
    Task<IReadOnlyList<NavigationItem>> GetItemsAsync(
        string? activeRoute = null,
        CancellationToken cancellationToken = default);
}
