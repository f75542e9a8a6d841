/*
 * Returns past update execution reports, capped by a limit that defaults to 50.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdateHistoryService
{
    Task<IReadOnlyList<UpdateExecutionReport>> GetHistoryAsync(
        int limit = 50,
        CancellationToken cancellationToken = default);
}
