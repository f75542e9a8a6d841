/*
 * Fetches a pending insurance expiry reminder or null, and records a given reminder as shown.
 */
namespace NorlaVia.Application.Insurance;

public interface IInsuranceExpiryReminderService
{
    Task<InsuranceExpiryReminder?> GetPendingReminderAsync(CancellationToken cancellationToken = default);

    Task MarkReminderShownAsync(InsuranceExpiryReminder reminder, CancellationToken cancellationToken = default);
}
