/*
 * Builds one dashboard snapshot asynchronously and takes no arguments besides cancellation.
 */
namespace NorlaVia.Application.Home;

public interface IDashboardService
{
    Task<DashboardSnapshot> BuildAsync(CancellationToken cancellationToken = default);
}
