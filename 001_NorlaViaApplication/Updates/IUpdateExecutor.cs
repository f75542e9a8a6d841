/*
 * Runs one update request, optionally reporting progress, and returns a report of the outcome.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdateExecutor
{
    Task<UpdateExecutionReport> ExecuteAsync(
        UpdateExecutionRequest request,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
