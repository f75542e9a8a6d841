/*
 * Decides whether the current admin should get a backup reminder, using backup info from
 * IAdminBackupService and a per-user preference row in user_notification_preferences, and lets
 * that user switch the reminder on or off. GetStatusAsync reads the backup info, then the
 * preference, and works out whole days since the last backup. It then builds a Polish status
 * message. SetReminderEnabledAsync needs a logged-in user and the preference table, and inserts or
 * updates that user's row. Each database call opens and disposes its own context from the factory.
 */
using System.Globalization;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

/// <summary>
/// Sprawdza wiek ostatniej automatycznej/ręcznej kopii używając jedynego istniejącego runtime backupu
/// (<see cref="IAdminBackupService"/>), nie tworzy żadnej nowej polityki ani schedulera.
/// </summary>
internal sealed class BackupReminderService : IBackupReminderService
{
    /// <summary>
    /// Key for this reminder's preference row; reads and writes both filter on it together with the
    /// user id.
    /// </summary>
    public const string NotificationType = "BACKUP_REMINDER";
    /// <summary>
    /// Threshold in whole days: a backup this old or older counts as overdue, and the message adds
    /// the weekly advice.
    /// </summary>
    public const int ReminderIntervalDays = 7;

    private readonly IAdminBackupService backupService;
    private readonly IDbContextFactory<BranotoDbContext> contextFactory;
    private readonly IUserSession userSession;
    private readonly TimeProvider timeProvider;

    public BackupReminderService(
        IAdminBackupService backupService,
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        TimeProvider timeProvider)
    {
        this.backupService = backupService;
        this.contextFactory = contextFactory;
        this.userSession = userSession;
        this.timeProvider = timeProvider;
    }

    public async Task<BackupReminderStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var info = await backupService.GetInfoAsync(cancellationToken);
        var preferenceEnabled = await IsReminderEnabledAsync(cancellationToken);
        var lastBackupAt = info.LastBackupAt;
        int? daysSince = null;
        // With no recorded backup the reminder counts as overdue and daysSince stays null.
        var overdue = true;
        if (lastBackupAt is not null)
        {
            var age = timeProvider.GetUtcNow() - lastBackupAt.Value.ToUniversalTime();
            // Days are floored, so a backup 6.9 days old gives 6 (not overdue) and one 8.5 days
            // old gives 8 (overdue). Math.Max clamps a timestamp later than now to 0.
            daysSince = Math.Max(0, (int)Math.Floor(age.TotalDays));
            overdue = daysSince >= ReminderIntervalDays;
        }

        // All three must hold, so turning off backups or the user's preference silences the
        // reminder even when it is overdue.
        var shouldRemind = info.IsEnabled && preferenceEnabled && overdue;
        return new BackupReminderStatus(preferenceEnabled, shouldRemind, lastBackupAt, daysSince, BuildMessage(lastBackupAt, daysSince));
    }

    public async Task SetReminderEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var user = userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The table is checked first, so a missing table gives a clear error here and not a
        // failure inside SaveChangesAsync.
        if (!await TableExistsAsync(context, "user_notification_preferences", cancellationToken))
        {
            throw new InvalidOperationException("Tabela preferencji powiadomień jest niedostępna — nie można zapisać ustawienia.");
        }

        var now = timeProvider.GetUtcNow().UtcDateTime;
        // The query is tracked, so changes to an existing row are saved by SaveChangesAsync below.
        var preference = await context.UserNotificationPreferences.FirstOrDefaultAsync(
            candidate => candidate.UserId == user.Id && candidate.NotificationType == NotificationType,
            cancellationToken);
        // No row yet for this user and type, so one is created with both timestamps set to the
        // same instant.
        if (preference is null)
        {
            context.UserNotificationPreferences.Add(new UserNotificationPreference
            {
                UserId = user.Id,
                NotificationType = NotificationType,
                IsEnabled = enabled,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            preference.IsEnabled = enabled;
            preference.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task<bool> IsReminderEnabledAsync(CancellationToken cancellationToken)
    {
        var user = userSession.CurrentUser;
        if (user is null)
        {
            // Bez zalogowanego operatora nie ma z kim skojarzyć preferencji — przypomnienie admina logged-in,
            // więc to nie powinno się przydarzyć, lecz nie blokujemy wyliczenia "lekkością" statusu.
            return true;
        }

        // Any exception from the lookup yields true, so reading the status never fails because of
        // preference storage.
        try
        {
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
            if (!await TableExistsAsync(context, "user_notification_preferences", cancellationToken))
            {
                // A missing table means no preference has been stored, and that defaults to
                // enabled.
                return true;
            }

            // A read-only lookup, so change tracking is turned off.
            var preference = await context.UserNotificationPreferences.AsNoTracking().FirstOrDefaultAsync(
                candidate => candidate.UserId == user.Id && candidate.NotificationType == NotificationType,
                cancellationToken);
            // With no row for this user the reminder counts as enabled.
            return preference?.IsEnabled ?? true;
        }
        catch
        {
            // Brak tabeli preferencji (powiadomienia jeszcze nie zastosowane na bazie) — domyślnie włączone, bez błędu.
            return true;
        }
    }

    private static string BuildMessage(DateTimeOffset? lastBackupAt, int? daysSince)
    {
        if (lastBackupAt is null)
        {
            return "Nie wykonano jeszcze kopii zapasowej. Zalecamy utworzenie kopii co najmniej raz w tygodniu.";
        }

        var localTime = lastBackupAt.Value.ToLocalTime();
        var formatted = localTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Below the threshold only the date is shown. For example, 3 days gives "Ostatnia kopia
        // zapasowa: <date>."
        if (daysSince is null or < ReminderIntervalDays)
        {
            return $"Ostatnia kopia zapasowa: {formatted}.";
        }

        var dayWord = daysSince == 1 ? "dzień" : "dni";
        // For example, daysSince 10 gives "… była 10 dni temu (<date>) …", followed by the weekly
        // advice.
        return $"Ostatnia kopia zapasowa była {daysSince} {dayWord} temu ({formatted}). Zalecamy kopię co najmniej raz w tygodniu.";
    }

    /// <summary>
    /// Reuses the table-existence check from AuditLogService.
    /// </summary>
    private static Task<bool> TableExistsAsync(BranotoDbContext context, string tableName, CancellationToken cancellationToken)
        => AuditLogService.TableExistsAsync(context, tableName, cancellationToken);
}
