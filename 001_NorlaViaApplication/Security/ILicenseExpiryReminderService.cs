/*
 * Gets a pending license expiry reminder or null, and marks a given reminder as shown.
 */
namespace NorlaVia.Application.Security;

public interface ILicenseExpiryReminderService
{
    Task<LicenseExpiryReminder?> GetPendingReminderAsync(CancellationToken cancellationToken = default);

    Task MarkReminderShownAsync(LicenseExpiryReminder reminder, CancellationToken cancellationToken = default);
}
