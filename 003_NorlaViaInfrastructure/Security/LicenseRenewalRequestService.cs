/*
 * Sends a licence renewal request to the producer at most once per day. GetStatusAsync reads the
 * last request from a JSON file and decides whether another one is allowed. SubmitAsync checks
 * that, gathers the e-mail, licence and instance id, and sends the notification. Only after a
 * successful send does it overwrite the file with the new request.
 */
using System.Text.Json;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Wniosek o odnowienie licencji: e-mail do producenta z danymi bieżącej licencji i instancji,
/// zapisywany w <see cref="IAppPaths.LicenseRenewalRequestPath"/>; kolejny wniosek najwcześniej po dobie.
/// </summary>
internal sealed class LicenseRenewalRequestService(
    IAppPaths appPaths,
    ILicenseService licenseService,
    IInstallationInstanceService installationInstanceService,
    IProducerNotificationService notificationService,
    IUserSession userSession,
    TimeProvider timeProvider) : ILicenseRenewalRequestService
{
    /// <summary>
    /// Example: a request at 10:00 UTC allows the next one from 10:00 UTC the following day.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>
    /// Stored with default serializer options, so the file uses these property names as written.
    /// </summary>
    private sealed record RenewalRequest(DateTimeOffset RequestedAt, string CustomerEmail, string LicenseId, string InstanceId);

    public async Task<LicenseRenewalRequestResult> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var last = await LoadAsync(cancellationToken);
        if (last is null)
        {
            return new LicenseRenewalRequestResult(true, "Nie wysłano jeszcze wniosku o odnowienie.", null, null);
        }

        var next = last.RequestedAt + Interval;
        // The check is done in UTC; only the message text shows local times.
        return timeProvider.GetUtcNow() >= next
            ? new LicenseRenewalRequestResult(true, $"Ostatni wniosek wysłano {last.RequestedAt.ToLocalTime():yyyy-MM-dd HH:mm}.", last.RequestedAt, next)
            : new LicenseRenewalRequestResult(false, $"Wniosek wysłano {last.RequestedAt.ToLocalTime():yyyy-MM-dd HH:mm}. Kolejny będzie możliwy od {next.ToLocalTime():yyyy-MM-dd HH:mm}.", last.RequestedAt, next);
    }

    public async Task<LicenseRenewalRequestResult> SubmitAsync(CancellationToken cancellationToken = default)
    {
        var current = await GetStatusAsync(cancellationToken);
        if (!current.Success)
        {
            return current;
        }

        var license = await licenseService.GetStatusAsync(cancellationToken);
        var eula = await EulaAcceptanceWriter.LoadStateAsync(appPaths.EulaAcceptancesPath, cancellationToken);
        // The e-mail from the EULA state is preferred. Otherwise the signed-in user's name is
        // used, or an empty string when no user is signed in.
        var email = string.IsNullOrWhiteSpace(eula.CustomerEmail) ? userSession.CurrentUser?.Username ?? string.Empty : eula.CustomerEmail;
        var instanceId = installationInstanceService.GetOrCreateInstanceId();
        var requestedAt = timeProvider.GetUtcNow();
        // A licence without an id is reported as "(brak)", and a missing SKU as "PREMIUM". The
        // same id text is stored in the file.
        var licenseId = license.LicenseId ?? "(brak)";
        var sent = await notificationService.SendLicenseRenewalRequestAsync(
            email, licenseId, license.Sku ?? "PREMIUM", license.ExpiresAt, instanceId, requestedAt, cancellationToken);
        if (!sent)
        {
            // A failed send writes nothing, so the daily limit does not start and the user can
            // retry at once.
            return new LicenseRenewalRequestResult(false, "Nie udało się wysłać wniosku (SMTP nie jest skonfigurowany lub nie odpowiada).", current.LastRequestedAt, current.NextAllowedAt);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(appPaths.LicenseRenewalRequestPath)!);
        // Only the latest request is kept, because the file is overwritten each time.
        await File.WriteAllTextAsync(
            appPaths.LicenseRenewalRequestPath,
            JsonSerializer.Serialize(new RenewalRequest(requestedAt, email, licenseId, instanceId)),
            cancellationToken);
        return new LicenseRenewalRequestResult(true, $"Wysłano wniosek o odnowienie licencji ({licenseId}).", requestedAt, requestedAt + Interval);
    }

    private async Task<RenewalRequest?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(appPaths.LicenseRenewalRequestPath))
        {
            return null;
        }

        try
        {
            // Unreadable JSON, or a JSON null literal, counts as no earlier request, which allows
            // a new one. I/O errors are not caught here.
            return JsonSerializer.Deserialize<RenewalRequest>(await File.ReadAllTextAsync(appPaths.LicenseRenewalRequestPath, cancellationToken));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
