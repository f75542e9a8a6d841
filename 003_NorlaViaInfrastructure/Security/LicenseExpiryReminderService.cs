/*
 * Decides whether the signed-in user should see a license-expiry reminder, and records when one
 * has been shown. The pending check reads the license status and counts the calendar days left
 * until expiry. It picks the most urgent threshold that applies and then checks the notification
 * sent-log for that threshold. Both methods build the same log key from the user, notification
 * type, license id with threshold, and expiry date. A reminder therefore keeps being returned
 * until MarkReminderShownAsync stores its row.
 */
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class LicenseExpiryReminderService : ILicenseExpiryReminderService
{
    public const string NotificationType = "LICENSE_EXPIRY_UPCOMING";
    /// <summary>
    /// Ordered smallest first, so the first threshold that passes is the most urgent window. For
    /// example, 10 days left skips 7 and matches 14.
    /// </summary>
    private static readonly int[] ThresholdsDescendingUrgency = [7, 14, 30];

    private readonly ILicenseService _licenseService;
    private readonly IUserSession _userSession;
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly TimeProvider _timeProvider;

    public LicenseExpiryReminderService(
        ILicenseService licenseService,
        IUserSession userSession,
        IDbContextFactory<BranotoDbContext> contextFactory,
        TimeProvider timeProvider)
    {
        _licenseService = licenseService;
        _userSession = userSession;
        _contextFactory = contextFactory;
        _timeProvider = timeProvider;
    }

    public async Task<LicenseExpiryReminder?> GetPendingReminderAsync(CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser;
        if (user is null)
        {
            return null;
        }

        var status = await _licenseService.GetStatusAsync(cancellationToken);
        // No reminder is offered for an invalid license, a missing expiry, or a blank license id,
        // which the log key needs.
        if (!status.IsValid || status.ExpiresAt is null || string.IsNullOrWhiteSpace(status.LicenseId))
        {
            return null;
        }

        // Both values are UTC calendar dates, so time of day is ignored. Expiring today gives 0,
        // and a past expiry gives a negative value and returns null.
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
        var expiryDate = DateOnly.FromDateTime(status.ExpiresAt.Value.UtcDateTime);
        var daysRemaining = expiryDate.DayNumber - today.DayNumber;
        if (daysRemaining < 0)
        {
            return null;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        foreach (var daysBefore in ThresholdsDescendingUrgency)
        {
            if (daysRemaining > daysBefore)
            {
                continue;
            }

            var entityId = BuildEntityId(status.LicenseId, daysBefore);
            var alreadyShown = await context.NotificationSentLogs
                .AsNoTracking()
                .AnyAsync(row =>
                    row.UserId == user.Id
                    && row.NotificationType == NotificationType
                    && row.EntityId == entityId
                    && row.EntityDate == expiryDate,
                    cancellationToken);
            // Only the most urgent applicable threshold is checked. With 5 days left and the 7-day
            // entry already logged, the result is null even if the 14- and 30-day entries are
            // absent.
            if (alreadyShown)
            {
                return null;
            }

            return new LicenseExpiryReminder(
                daysBefore,
                daysRemaining,
                status.ExpiresAt.Value,
                status.LicenseId,
                status.Sku,
                BuildMessage(daysRemaining, status.ExpiresAt.Value, status.Sku));
        }

        // This is reached when more than 30 days remain.
        return null;
    }

    public async Task MarkReminderShownAsync(LicenseExpiryReminder reminder, CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser;
        if (user is null)
        {
            return;
        }

        var entityId = BuildEntityId(reminder.LicenseId, reminder.DaysBefore);
        // The expiry date is derived the same way as in GetPendingReminderAsync, so the key
        // matches the one the pending check queries.
        var expiryDate = DateOnly.FromDateTime(reminder.ExpiresAt.UtcDateTime);
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The existence check means that marking the same reminder twice inserts no second row.
        var exists = await context.NotificationSentLogs
            .AnyAsync(row =>
                row.UserId == user.Id
                && row.NotificationType == NotificationType
                && row.EntityId == entityId
                && row.EntityDate == expiryDate,
                cancellationToken);
        if (exists)
        {
            return;
        }

        context.NotificationSentLogs.Add(new NotificationSentLog
        {
            UserId = user.Id,
            NotificationType = NotificationType,
            EntityId = entityId,
            EntityDate = expiryDate,
            SentAt = now
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The key is the trimmed license id and the threshold, for example "ABC:7", cut to at most 100
    /// characters.
    /// </summary>
    private static string BuildEntityId(string licenseId, int daysBefore)
    {
        var value = $"{licenseId.Trim()}:{daysBefore}";
        return value.Length <= 100 ? value : value[..100];
    }

    /// <summary>
    /// Builds a Polish message with the date in invariant yyyy-MM-dd. It uses the singular day word
    /// only for 1 and separate "today" wording for 0.
    /// </summary>
    private static string BuildMessage(int daysRemaining, DateTimeOffset expiresAt, string sku)
    {
        var formatted = expiresAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var dayWord = daysRemaining == 1 ? "dzień" : "dni";
        return daysRemaining == 0
            ? $"Licencja {sku} wygasa dzisiaj ({formatted}). Wgraj nowy plik licencji, aby odnowić dostęp."
            : $"Licencja {sku} wygasa za {daysRemaining} {dayWord} ({formatted}). Wgraj nowy plik licencji, aby odnowić dostęp.";
    }
}
