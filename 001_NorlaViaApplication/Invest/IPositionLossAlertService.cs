/*
 * Declares position loss alerts. It covers global settings, overrides per portfolio and instrument
 * that can be read, saved or cleared, and a list of active alerts. It also offers a pending dialog
 * reminder and a call that marks the dialog shown.
 */
namespace NorlaVia.Application.Invest;

/// <summary>
/// Wzór alertu stratowego pozycji + dialog przy wejściu.
/// </summary>
public interface IPositionLossAlertService
{
    Task<PositionLossAlertSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(PositionLossAlertSettingsDto settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// An override is keyed by the pair of portfolio id and instrument id, and ClearOverrideAsync
    /// takes the same pair. The nullable return allows for no override.
    /// </summary>
    Task<PositionLossAlertOverrideDto?> GetOverrideAsync(int portfolioId, int instrumentId, CancellationToken cancellationToken = default);

    Task SaveOverrideAsync(PositionLossAlertOverrideDto overrideDto, CancellationToken cancellationToken = default);

    Task ClearOverrideAsync(int portfolioId, int instrumentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PositionLossAlertItem>> ListActiveAlertsAsync(CancellationToken cancellationToken = default);

    Task<PositionLossAlertReminder?> GetPendingDialogReminderAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The dialog reminder is nullable, and marking it shown takes no argument, unlike the
    /// insurance and license reminder services, which take the reminder object.
    /// </summary>
    Task MarkDialogShownAsync(CancellationToken cancellationToken = default);
}
