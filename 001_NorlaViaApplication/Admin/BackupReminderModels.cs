/*
 * A reminder service reports backup reminder status, including the last backup time and days since
 * it, and toggles whether the reminder is enabled.
 */
namespace NorlaVia.Application.Admin;

public interface IBackupReminderService
{
    Task<BackupReminderStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task SetReminderEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}

public sealed record BackupReminderStatus(
    bool IsReminderEnabled,
    bool ShouldShowReminder,
    DateTimeOffset? LastBackupAt,
    int? DaysSinceBackup,
    string Message);
