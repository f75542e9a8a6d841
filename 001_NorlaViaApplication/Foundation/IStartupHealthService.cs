/*
 * Declares a single async health check that returns a StartupHealthResult.
 */
namespace NorlaVia.Application.Foundation;

public interface IStartupHealthService
{
    Task<StartupHealthResult> CheckAsync(CancellationToken cancellationToken = default);
}
