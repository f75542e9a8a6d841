/*
 * Attempts to recover an interrupted update and reports the outcome as a bool.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdateRecoveryService
{
    Task<bool> RecoverInterruptedUpdateAsync(CancellationToken cancellationToken = default);
}
