/*
 * Returns how many reminders were sent for the signed-in user's open, dated, reminder-enabled
 * tasks. It returns zero without a user, an account, a ready schema, or enabled and configured
 * mail settings. Each task falls into one window relative to today's local date: before, on or
 * after its due date.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Planner;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    public async Task<int> ProcessDueRemindersAsync(CancellationToken cancellationToken = default)
    {
        if (userSession.CurrentUser is not null && accountScope.CurrentAccountId.HasValue && await IsSchemaReadyAsync(cancellationToken))
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            // Only an enabled settings row for the current user is used, and its defaults and
            // flags drive every task below.
            var settings = await db.PlannerMailSettings.FirstOrDefaultAsync(row => row.UserId == userSession.CurrentUser.Id && row.IsEnabled, cancellationToken);
            if (settings is null || !IsMailConfigured(settings))
            {
                return 0;
            }

            var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
            var tasks = await db.PlannerTasks
                .Where(task => task.CompletedAt == null && task.DueDate != null && task.ReminderEnabled)
                .ToListAsync(cancellationToken);
            var sent = 0;

            foreach (var task in tasks)
            {
                var dueDate = task.DueDate!.Value;
                // A task's own lead time overrides the settings default; a negative value becomes
                // zero, which leaves the before window empty.
                var daysBefore = task.ReminderDaysBefore ?? settings.DefaultDaysBefore;
                if (daysBefore < 0)
                {
                    daysBefore = 0;
                }

                if (dueDate > today)
                {
                    // With a due date of the 10th and 3 days before, beforeDate is the 7th, so the
                    // 7th to 9th qualify.
                    var beforeDate = dueDate.AddDays(-daysBefore);
                    if (today >= beforeDate && today < dueDate && await TrySendReminderAsync(db, settings, task, dueDate, "BEFORE", today, cancellationToken))
                    {
                        // Counts only sends that report success.
                        sent++;
                    }
                }
                else if (dueDate == today && settings.SendOnDueDate)
                {
                    if (await TrySendReminderAsync(db, settings, task, dueDate, "ON_DUE", today, cancellationToken))
                    {
                        sent++;
                    }
                }
                else if (dueDate < today && settings.SendOnceOverdue)
                {
                    if (await TrySendReminderAsync(db, settings, task, dueDate, "OVERDUE", today, cancellationToken))
                    {
                        sent++;
                    }
                }
            }

            return sent;
        }

        return 0;
    }
}
