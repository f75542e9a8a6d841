/*
 * Finds, for the signed-in user, the most urgent expiry warning not yet shown among active
 * insurances that have reminders enabled, and records warnings as shown in the notification log.
 * GetPendingReminderAsync only reads: it walks policies by nearest end date and checks the 7, 14
 * and 30 day thresholds against log rows. MarkReminderShownAsync writes one log row per user,
 * policy, threshold and end date. Until the caller marks a reminder, every call returns the same
 * reminder again. Each method opens and disposes its own database context.
 */
using NorlaVia.Application.Insurance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace NorlaVia.Infrastructure.Insurance;

/// <summary>
/// Dostarcza najpilniejsze ostrzeżenie o bliskim wygaśnięciu ubezpieczenia, deduplikowane przez
/// <c>NotificationSentLog</c> per użytkownik + ubezpieczenie + próg.
/// Sama NIE wysyła powiadomień zewnętrznych — ostrzeżenie zostaje oznaczone jako wyświetlone dopiero
/// po wywołaniu <see cref="MarkReminderShownAsync"/>.
/// </summary>
internal sealed class InsuranceExpiryReminderService : IInsuranceExpiryReminderService
{
    /// <summary>
    /// Stored in each log row, so changing this value stops old rows from matching and earlier
    /// reminders reappear.
    /// </summary>
    public const string NotificationType = "INSURANCE_EXPIRY_UPCOMING";

    // Progi w kolejności od najpilniejszego; jeśli najpilniejszy spełniony próg był już pokazany,
    // mniej pilne progi tej polisy są pomijane.
    private static readonly int[] ThresholdsDescendingUrgency = [7, 14, 30];

    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly TimeProvider _timeProvider;

    public InsuranceExpiryReminderService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _timeProvider = timeProvider;
    }

    public async Task<InsuranceExpiryReminder?> GetPendingReminderAsync(CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser;
        if (user is null)
        {
            return null;
        }

        // The day count follows the UTC calendar date, not the user's local date.
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Policies that have already ended are excluded. Sorting by end date, then by Id, makes
        // the soonest-expiring policy win, with ties going to the lower Id.
        var candidates = await context.Insurances.AsNoTracking()
            .Where(item => item.IsActive && item.ReminderEnabled && item.EndDate != null && item.EndDate >= today)
            .OrderBy(item => item.EndDate)
            .ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);

        foreach (var insurance in candidates)
        {
            var endDate = insurance.EndDate!.Value;
            // Example: a policy ending ten days after today gives 10. Threshold 7 is skipped
            // because 10 > 7, and threshold 14 applies.
            var daysRemaining = endDate.DayNumber - today.DayNumber;

            foreach (var threshold in ThresholdsDescendingUrgency)
            {
                // Thresholds below the remaining day count have not been reached yet.
                if (daysRemaining > threshold)
                {
                    continue;
                }

                var entityId = BuildEntityId(insurance.Id, threshold);
                // Matching on EntityDate means a changed end date, such as after a renewal, no
                // longer matches the old rows, so reminders for the new date start fresh.
                var alreadyShown = await context.NotificationSentLogs.AsNoTracking()
                    .AnyAsync(row => row.UserId == user.Id
                        && row.NotificationType == NotificationType
                        && row.EntityId == entityId
                        && row.EntityDate == endDate, cancellationToken);

                if (alreadyShown)
                {
                    // Leaves this policy and moves on to the next one. Example: with 5 days left
                    // and the 7-day row already logged, the 14 and 30 day thresholds are never
                    // checked.
                    break;
                }

                // DaysBefore holds the threshold that was hit, while the remaining-days value is
                // the actual count. Marking uses the threshold.
                return new InsuranceExpiryReminder(
                    insurance.Id,
                    insurance.Name,
                    insurance.PolicyNumber,
                    endDate,
                    threshold,
                    daysRemaining,
                    BuildMessage(insurance.Name, insurance.PolicyNumber, daysRemaining, endDate));
            }
        }

        return null;
    }

    public async Task MarkReminderShownAsync(InsuranceExpiryReminder reminder, CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser;
        if (user is null)
        {
            return;
        }

        // Rebuilds the same key the read side uses, so the written row is the one
        // GetPendingReminderAsync later finds.
        var entityId = BuildEntityId(reminder.InsuranceId, reminder.DaysBefore);
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Checking first makes repeated calls leave a single row per key.
        var alreadyShown = await context.NotificationSentLogs.AnyAsync(row =>
            row.UserId == user.Id
            && row.NotificationType == NotificationType
            && row.EntityId == entityId
            && row.EntityDate == reminder.EndDate, cancellationToken);

        if (alreadyShown)
        {
            return;
        }

        context.NotificationSentLogs.Add(new NotificationSentLog
        {
            UserId = user.Id,
            NotificationType = NotificationType,
            EntityId = entityId,
            EntityDate = reminder.EndDate,
            SentAt = now
        });

        await context.SaveChangesAsync(cancellationToken);
    }

    private static string BuildEntityId(long insuranceId, int daysBefore)
    {
        var value = $"{insuranceId}:{daysBefore}";
        // Keeps the key at no more than 100 characters.
        return value.Length <= 100 ? value : value[..100];
    }

    private static string BuildMessage(string name, string? policyNumber, int daysRemaining, DateOnly endDate)
    {
        var formattedEnd = endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var suffix = string.IsNullOrWhiteSpace(policyNumber) ? string.Empty : $" (polisa {policyNumber.Trim()})";
        // One day takes the singular "dzień" and every other count takes "dni". Zero days uses the
        // separate "today" wording.
        var remaining = daysRemaining == 1 ? "dzień" : "dni";
        return daysRemaining == 0
            ? $"Ubezpieczenie „{name}”{suffix} wygasa dzisiaj ({formattedEnd})."
            : $"Ubezpieczenie „{name}”{suffix} wygasa za {daysRemaining} {remaining} ({formattedEnd}).";
    }
}
