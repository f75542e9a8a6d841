/*
 * Starts an update from an execution request and returns no report to the caller.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdateLauncher
{
    Task LaunchAsync(UpdateExecutionRequest request, CancellationToken cancellationToken = default);
}
