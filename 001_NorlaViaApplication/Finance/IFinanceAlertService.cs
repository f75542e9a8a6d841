/*
 * Declares reading and saving alert settings as one DTO and listing active alerts; the same
 * settings type is what IFinanceInsightsEngine.SmartAlertsAsync takes as thresholds.
 */
namespace NorlaVia.Application.Finance;

public interface IFinanceAlertService
{
    Task<FinanceAlertSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(FinanceAlertSettingsDto settings, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FinanceAlertItem>> ActiveAlertsAsync(CancellationToken cancellationToken = default);
}
