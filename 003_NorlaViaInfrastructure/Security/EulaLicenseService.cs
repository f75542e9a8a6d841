/*
 * Brings together the bundled EULA, the acceptance file and the licence service. AcceptAsync
 * checks the consent and the e-mail, asks for a registration licence, records the acceptance with
 * a pending-notification flag, and then tries to notify the producer. If the send fails, the flag
 * stays set, so RetryPendingNotificationAsync can repeat it later. State is read from disk on each
 * call and is not cached in the service.
 */
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Regulamin: stan akceptacji dołączonej wersji, rejestracja (akceptacja + e-mail + Plik licencyjny
/// z <see cref="ILicenseService.IssueRegistrationLicenseAsync"/>) i powiadomienie producenta,
/// ponawiane przy starcie, gdy poprzednio się nie udało.
/// </summary>
internal sealed class EulaLicenseService(
    IAppPaths appPaths,
    ILicenseService licenseService,
    IProducerNotificationService notificationService,
    TimeProvider timeProvider) : IEulaLicenseService
{
    public async Task<EulaStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var bundled = EulaAcceptanceWriter.ReadBundled(appPaths.BundledEulaDirectory);
        var state = await EulaAcceptanceWriter.LoadStateAsync(appPaths.EulaAcceptancesPath, cancellationToken);
        var latest = state.Latest;
        // Acceptance is required until a record exists for exactly the bundled version, so a new
        // EULA version asks again even after earlier acceptances.
        var required = !state.Acceptances.Any(item => item.Version == bundled.Version);
        return new EulaStatus(bundled, state, required, latest?.Version, latest?.AcceptedAt);
    }

    public async Task<EulaAcceptanceResult> AcceptAsync(string? customerEmail, bool accepted, CancellationToken cancellationToken = default)
    {
        var status = await GetStatusAsync(cancellationToken);
        var license = await licenseService.GetStatusAsync(cancellationToken);
        if (!accepted)
        {
            return new EulaAcceptanceResult(false, "Zaznacz akceptację Regulaminu.", status, license);
        }

        // A blank input falls back to the stored e-mail. Either value is then trimmed and
        // lower-cased, the same way the writer stores it.
        var email = (string.IsNullOrWhiteSpace(customerEmail) ? status.State.CustomerEmail : customerEmail).Trim().ToLowerInvariant();
        if (!IsEmail(email))
        {
            return new EulaAcceptanceResult(false, "Podaj prawidłowy adres e-mail.", status, license);
        }

        // The licence id of the latest acceptance is passed along with the e-mail.
        var issued = await licenseService.IssueRegistrationLicenseAsync(email, status.State.Latest?.LicenseId, cancellationToken);
        if (!issued.Success || issued.Status.LicenseId is null)
        {
            return new EulaAcceptanceResult(false, issued.Message, status, issued.Status);
        }

        // The flag is written as true before sending, so a failed send, or a stop between the two
        // steps, still leaves the notification to be retried.
        var record = await EulaAcceptanceWriter.RecordAsync(
            appPaths.DataDirectory, appPaths.BundledEulaDirectory, email, issued.Status.LicenseId, pendingNotification: true, timeProvider.GetUtcNow(), cancellationToken);

        var notified = await NotifyPendingAsync(cancellationToken);
        var message = notified
            ? $"Zaakceptowano Regulamin {record.Version}. {issued.Message}"
            : $"Zaakceptowano Regulamin {record.Version}. {issued.Message} Powiadomienie producenta zostanie wysłane ponownie przy następnym starcie.";
        // Status is loaded again so the result includes the newly written acceptance.
        return new EulaAcceptanceResult(true, message, await GetStatusAsync(cancellationToken), issued.Status);
    }

    public Task RetryPendingNotificationAsync(CancellationToken cancellationToken = default) => NotifyPendingAsync(cancellationToken);

    private async Task<bool> NotifyPendingAsync(CancellationToken cancellationToken)
    {
        var state = await EulaAcceptanceWriter.LoadStateAsync(appPaths.EulaAcceptancesPath, cancellationToken);
        // Nothing pending counts as success. A pending flag with no acceptance to report returns
        // false and leaves the flag set.
        if (!state.PendingNotification || state.Latest is not { } latest)
        {
            return !state.PendingNotification;
        }

        var sent = await notificationService.SendRegistrationNotificationAsync(
            state.CustomerEmail, latest.Version, latest.LicenseId, latest.AcceptedAt, cancellationToken);
        if (sent)
        {
            // Only the flag is cleared; the e-mail and acceptances are written back unchanged.
            await EulaAcceptanceWriter.SaveStateAsync(appPaths.EulaAcceptancesPath, state with { PendingNotification = false }, cancellationToken);
        }

        return sent;
    }

    private static bool IsEmail(string value)
    {
        var at = value.IndexOf('@');
        return at > 0 && at < value.Length - 3 && value.IndexOf('.', at) > at + 1 && !value.Contains(' ');
    }
}
