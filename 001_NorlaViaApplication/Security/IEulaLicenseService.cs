/*
 * Reads the license agreement status, records acceptance with an optional customer email and an
 * accepted flag, and retries a pending notification.
 */
namespace NorlaVia.Application.Security;

public interface IEulaLicenseService
{
    Task<EulaStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<EulaAcceptanceResult> AcceptAsync(
        string? customerEmail,
        bool accepted,
        CancellationToken cancellationToken = default);

    Task RetryPendingNotificationAsync(CancellationToken cancellationToken = default);
}
