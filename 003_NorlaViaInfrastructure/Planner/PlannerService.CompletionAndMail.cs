/*
 * Completes and reopens planner tasks, spawning and withdrawing the next occurrence of a recurring
 * task, and links expense transactions to tasks. It also stores per-user SMTP settings and sends
 * test and reminder mail through MailKit. Every public method first checks edit rights or a
 * session and calls EnsureSchemaReady, and most then open their own short-lived context from
 * dbContextFactory. Completion marks a follow-up with SpawnedFromTaskId and SeriesId, which
 * reopening uses to find it. Reminder sends are recorded in PlannerMailLogs to stop repeats, and
 * reopening deletes those logs along with a removed follow-up. SendMailAsync turns every failure
 * into an (Ok, Message) result instead of throwing.
 */
using System.Text;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService
{
    /// <summary>
    /// Marks the task completed and, for a recurring task with a due date, adds the next occurrence
    /// in the same save. Returns the updated task, the spawned task's detail (or null) and a
    /// user-facing message.
    /// </summary>
    public async Task<PlannerCompleteResult> CompleteTaskAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        EnsureSchemaReady();

        // Captured once so CompletedAt, UpdatedAt and the spawned task's CreatedAt all carry the
        // same instant.
        var now = timeProvider.GetUtcNow().UtcDateTime;
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var entity = await context.PlannerTasks
            .FirstOrDefaultAsync(task => task.Id == id, cancellationToken)
            ?? throw new PlannerValidationException("id", "Sprawa nie istnieje.");

        // An already completed task is returned as is, with nothing saved, so a repeated call can
        // never spawn a second follow-up.
        if (entity.CompletedAt.HasValue)
        {
            var unchanged = await MapDetailAsync(context, entity, cancellationToken);
            return new PlannerCompleteResult(unchanged, null, "Sprawa jest już zrealizowana.");
        }

        entity.CompletedAt = now;
        entity.UpdatedAt = now;

        PlannerTask? spawned = null;
        string? message = null;
        // A recurring task without a DueDate is completed without a follow-up, because the next
        // date is computed from the current one.
        if (PlannerRecurrence.IsRecurring(entity.RecurrenceKind) && entity.DueDate is { } current)
        {
            var nextDue = PlannerRecurrence.NextDueDate(
                current,
                entity.RecurrenceKind,
                entity.RecurrenceInterval,
                entity.RecurrenceWeekdaysMask,
                entity.RecurrenceEndDate);
            // A null next date means no further occurrence is produced, so the task is completed
            // and the series simply stops here.
            if (nextDue is { } nextDate)
            {
                // The first completion in a series creates a 32-character hex id ("N" format) and
                // writes it back to the original as well, so both tasks share it; later
                // completions reuse the stored id.
                var seriesId = entity.SeriesId ?? Guid.NewGuid().ToString("N");
                entity.SeriesId = seriesId;

                // The copy has no CompletedAt, so it starts open. Its UserId is the current editor
                // rather than the original owner. SpawnedFromTaskId is the key UncompleteTaskAsync
                // uses to find and possibly delete this task.
                spawned = new PlannerTask
                {
                    OrganizationAccountId = entity.OrganizationAccountId,
                    UserId = editor.User.Id,
                    Title = entity.Title,
                    ListId = entity.ListId,
                    CategoryId = entity.CategoryId,
                    FinancialCategoryId = entity.FinancialCategoryId,
                    ProjectId = entity.ProjectId,
                    GoalId = entity.GoalId,
                    AssetId = entity.AssetId,
                    Priority = entity.Priority,
                    DueDate = nextDate,
                    DueTime = entity.DueTime,
                    Note = entity.Note,
                    RecurrenceKind = entity.RecurrenceKind,
                    RecurrenceInterval = entity.RecurrenceInterval,
                    RecurrenceWeekdaysMask = entity.RecurrenceWeekdaysMask,
                    RecurrenceEndDate = entity.RecurrenceEndDate,
                    SeriesId = seriesId,
                    SpawnedFromTaskId = entity.Id,
                    ReminderEnabled = entity.ReminderEnabled,
                    ReminderDaysBefore = entity.ReminderDaysBefore,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                context.PlannerTasks.Add(spawned);

                message = entity.DueTime is { } dueTime
                    ? $"Utworzono kolejną sprawę z terminem {nextDate:yyyy-MM-dd} {dueTime:HH:mm}."
                    : $"Utworzono kolejną sprawę z terminem {nextDate:yyyy-MM-dd}.";
            }
        }

        // A single save commits the completion and the new task together, so neither is persisted
        // without the other.
        await context.SaveChangesAsync(cancellationToken);

        // Mapped after saving so the spawned task carries its database-generated Id.
        var detail = await MapDetailAsync(context, entity, cancellationToken);
        PlannerTaskDetail? spawnedDetail = null;
        if (spawned is not null)
        {
            spawnedDetail = await MapDetailAsync(context, spawned, cancellationToken);
        }

        return new PlannerCompleteResult(detail, spawnedDetail, message);
    }

    /// <summary>
    /// Reopens a completed task and deletes the follow-up created at completion, but only while
    /// that follow-up is still identical to this task and unused; an already open task is returned
    /// unchanged.
    /// </summary>
    public async Task<PlannerUncompleteResult> UncompleteTaskAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        EnsureSchemaReady();

        var now = timeProvider.GetUtcNow().UtcDateTime;
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var entity = await context.PlannerTasks
            .FirstOrDefaultAsync(task => task.Id == id, cancellationToken)
            ?? throw new PlannerValidationException("id", "Sprawa nie istnieje.");

        if (!entity.CompletedAt.HasValue)
        {
            var unchanged = await MapDetailAsync(context, entity, cancellationToken);
            return new PlannerUncompleteResult(unchanged, false, "Sprawa nie jest zrealizowana.");
        }

        entity.CompletedAt = null;
        entity.UpdatedAt = now;

        var removed = false;
        string? message = null;
        // Only the first task found with this SpawnedFromTaskId is considered.
        var spawned = await context.PlannerTasks
            .FirstOrDefaultAsync(task => task.SpawnedFromTaskId == id, cancellationToken);
        if (spawned is not null)
        {
            var hasLinks = await context.PlannerTaskTransactions
                .AnyAsync(link => link.TaskId == spawned.Id, cancellationToken);
            // "Untouched" means still open, with no linked transactions, and matching the reopened
            // task on title, note (null and empty count as equal), list, category, financial
            // category, priority, recurrence and reminder settings. Due date, due time, project,
            // goal and asset are not compared, since the due date always differs. Comparing
            // against the current task means edits made to the original after completion also
            // count as a difference.
            var spawnedUntouched =
                spawned.CompletedAt is null
                && !hasLinks
                && string.Equals(spawned.Title, entity.Title, StringComparison.Ordinal)
                && string.Equals(spawned.Note ?? string.Empty, entity.Note ?? string.Empty, StringComparison.Ordinal)
                && spawned.ListId == entity.ListId
                && spawned.CategoryId == entity.CategoryId
                && spawned.FinancialCategoryId == entity.FinancialCategoryId
                && string.Equals(spawned.Priority, entity.Priority, StringComparison.Ordinal)
                && string.Equals(spawned.RecurrenceKind, entity.RecurrenceKind, StringComparison.Ordinal)
                && spawned.RecurrenceInterval == entity.RecurrenceInterval
                && spawned.RecurrenceWeekdaysMask == entity.RecurrenceWeekdaysMask
                && spawned.RecurrenceEndDate == entity.RecurrenceEndDate
                && spawned.ReminderEnabled == entity.ReminderEnabled
                && spawned.ReminderDaysBefore == entity.ReminderDaysBefore;

            if (spawnedUntouched)
            {
                // The follow-up's mail logs are removed in the same save as the task, so no log
                // rows are left pointing at a deleted task id.
                var logs = await context.PlannerMailLogs
                    .Where(log => log.TaskId == spawned.Id)
                    .ToListAsync(cancellationToken);
                context.PlannerMailLogs.RemoveRange(logs);
                context.PlannerTasks.Remove(spawned);
                removed = true;
                message = "Usunięto automatycznie utworzoną kolejną sprawę.";
            }
            else
            {
                // An edited follow-up is kept, so after reopening both the original and the
                // follow-up are open.
                message = "Kolejna sprawa z cyklu została już zmieniona — pozostawiono ją bez zmian.";
            }
        }

        await context.SaveChangesAsync(cancellationToken);

        var detail = await MapDetailAsync(context, entity, cancellationToken);
        return new PlannerUncompleteResult(detail, removed, message);
    }

    /// <summary>
    /// Links an expense transaction to a task. A transaction can belong to at most one task.
    /// Linking it again to the same task does nothing, and linking it to a different task throws.
    /// </summary>
    public async Task LinkTransactionAsync(
        long taskId,
        long transactionId,
        CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        EnsureSchemaReady();
        var accountId = RequireAccountId();

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var task = await context.PlannerTasks
            .FirstOrDefaultAsync(row => row.Id == taskId, cancellationToken);
        if (task is null)
        {
            throw new PlannerValidationException("taskId", "Sprawa nie istnieje.");
        }

        var financialTransaction = await context.FinancialTransactions
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == transactionId, cancellationToken)
            ?? throw new PlannerValidationException("transactionId", "Transakcja nie istnieje.");

        // Type is compared case-insensitively, so "expense" and "EXPENSE" are both accepted; any
        // other type is rejected.
        if (!string.Equals(financialTransaction.Type, "EXPENSE", StringComparison.OrdinalIgnoreCase))
        {
            throw new PlannerValidationException("transactionId", "Można powiązać tylko wydatki.");
        }

        // Looked up by transaction id alone, which is what enforces the one-task-per-transaction
        // rule regardless of taskId.
        var existing = await context.PlannerTaskTransactions
            .FirstOrDefaultAsync(link => link.TransactionId == transactionId, cancellationToken);
        if (existing is not null)
        {
            if (existing.TaskId != taskId)
            {
                throw new PlannerValidationException("transactionId", "Ta transakcja jest już powiązana z inną sprawą.");
            }

            return;
        }

        context.PlannerTaskTransactions.Add(new PlannerTaskTransaction
        {
            TaskId = taskId,
            TransactionId = transactionId,
            OrganizationAccountId = accountId,
            CreatedAt = timeProvider.GetUtcNow().UtcDateTime
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Removes a task–transaction link. A link that does not exist is ignored, so repeated calls
    /// are harmless.
    /// </summary>
    public async Task UnlinkTransactionAsync(
        long taskId,
        long transactionId,
        CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        EnsureSchemaReady();

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await context.PlannerTaskTransactions
            .FirstOrDefaultAsync(
                row => row.TaskId == taskId && row.TransactionId == transactionId,
                cancellationToken);
        if (existing is null)
        {
            return;
        }

        context.PlannerTaskTransactions.Remove(existing);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the current user's mail settings without tracking. When the user has no row, a fixed
    /// default view is returned and nothing is written to the database.
    /// </summary>
    public async Task<PlannerMailSettingsView> GetMailSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        var user = EnsureSession();
        EnsureSchemaReady();

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var settings = await context.PlannerMailSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.UserId == user.Id, cancellationToken);

        if (settings is null)
        {
            return new PlannerMailSettingsView(
                false, string.Empty, 587, "STARTTLS", null, false, null, null, 1, true, true);
        }

        return MapMailView(settings);
    }

    /// <summary>
    /// Validates the draft and inserts or updates the current editor's single settings row. Host is
    /// required only when mail is enabled, but the port range 1–65535 is checked either way. The
    /// security mode is normalized and then adjusted to fit the port before storing.
    /// </summary>
    public async Task<PlannerMailSettingsView> SaveMailSettingsAsync(
        PlannerMailSettingsDraft draft,
        CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        EnsureSchemaReady();
        var accountId = RequireAccountId();
        var now = timeProvider.GetUtcNow().UtcDateTime;

        var security = NormalizeMailSecurity(draft.Security);
        var host = draft.Host?.Trim() ?? string.Empty;
        if (draft.IsEnabled && host.Length == 0)
        {
            throw new PlannerValidationException("host", "Host SMTP jest wymagany.");
        }

        if (draft.Port is < 1 or > 65535)
        {
            throw new PlannerValidationException("port", "Port SMTP musi być z zakresu 1–65535.");
        }

        security = CoerceMailSecurityForPort(draft.Port, security);

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.PlannerMailSettings
            .FirstOrDefaultAsync(row => row.UserId == editor.User.Id, cancellationToken);
        if (entity is null)
        {
            // A new row is added and then filled by the same assignments as an existing one, so
            // both paths store identical values.
            entity = new PlannerMailSettings
            {
                UserId = editor.User.Id,
                OrganizationAccountId = accountId,
                Host = host,
                Port = draft.Port,
                Security = security,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.PlannerMailSettings.Add(entity);
        }

        entity.IsEnabled = draft.IsEnabled;
        entity.Host = host;
        entity.Port = draft.Port;
        entity.Security = security;
        entity.Username = TrimOrNull(draft.Username);
        entity.FromAddress = TrimOrNull(draft.FromAddress);
        entity.ToAddress = TrimOrNull(draft.ToAddress);
        // Negative values are clamped, e.g. −3 is stored as 0, meaning the reminder is due on the
        // due date itself.
        entity.DefaultDaysBefore = draft.DefaultDaysBefore < 0 ? 0 : draft.DefaultDaysBefore;
        entity.SendOnDueDate = draft.SendOnDueDate;
        entity.SendOnceOverdue = draft.SendOnceOverdue;
        entity.UpdatedAt = now;

        // An empty password leaves the stored secret untouched, so settings can be re-saved
        // without retyping it. The password is kept only in its SecretProtector form, and this
        // method offers no way to clear it.
        if (!string.IsNullOrEmpty(draft.Password))
        {
            entity.PasswordProtected = SecretProtector.Protect(draft.Password);
        }

        await context.SaveChangesAsync(cancellationToken);
        return MapMailView(entity);
    }

    /// <summary>
    /// Sends a fixed test message with the stored settings and reports the outcome as a tuple. SMTP
    /// errors come back as messages rather than exceptions, with a generic hint when the failure
    /// text is blank.
    /// </summary>
    public async Task<(bool Success, string Message)> SendTestMailAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        EnsureSchemaReady();

        var settings = await LoadMailSettingsEntityAsync(cancellationToken);
        if (settings is null || !IsMailConfigured(settings))
        {
            return (false, "Uzupełnij ustawienia SMTP przed testem (host, nadawca, odbiorca, hasło).");
        }

        // Checked separately from IsMailConfigured so a missing stored password gets its own, more
        // specific message.
        if (string.IsNullOrEmpty(settings.PasswordProtected))
        {
            return (false, "Brak zapisanego hasła SMTP. Wpisz hasło i zapisz ustawienia.");
        }

        var result = await SendMailAsync(
            settings,
            "NorlaVia — test Planera",
            "To jest wiadomość testowa z modułu Planer.",
            cancellationToken);

        return result.Ok
            ? (true, "Wiadomość testowa została wysłana.")
            : (false, string.IsNullOrWhiteSpace(result.Message)
                ? "Nie udało się wysłać wiadomości testowej. Sprawdź ustawienia SMTP."
                : result.Message);
    }

    /// <summary>
    /// Sends one reminder per task, due date and kind. Returns false when a matching log already
    /// exists or the send fails. The log is written only after a successful send, so a failed
    /// attempt is retried on a later call. Kind "ON_DUE" and "OVERDUE" select their own subjects,
    /// and any other kind gets the generic reminder subject.
    /// </summary>
    private async Task<bool> TrySendReminderAsync(
        BranotoDbContext context,
        PlannerMailSettings settings,
        PlannerTask task,
        DateOnly due,
        string kind,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        var alreadySent = await context.PlannerMailLogs
            .AsNoTracking()
            .AnyAsync(
                log => log.TaskId == task.Id && log.DueDate == due && log.Kind == kind,
                cancellationToken);
        if (alreadySent)
        {
            return false;
        }

        var subject = kind switch
        {
            "ON_DUE" => $"Planer: dziś termin — {task.Title}",
            "OVERDUE" => $"Planer: po terminie — {task.Title}",
            _ => $"Planer: przypomnienie — {task.Title}"
        };
        // Lines end in CRLF, the line ending used by plain-text mail.
        var body = new StringBuilder()
            .Append($"Sprawa: {task.Title}\r\n")
            .Append($"Termin: {FormatDue(due, task.DueTime)}\r\n")
            .Append($"Priorytet: {PlannerPriorities.Label(task.Priority)}\r\n");

        if (!string.IsNullOrWhiteSpace(task.Note))
        {
            body.Append($"Notatka: {task.Note}\r\n");
        }

        body.Append($"Data wysyłki: {today:yyyy-MM-dd}\r\n");

        var (ok, _) = await SendMailAsync(settings, subject, body.ToString(), cancellationToken);
        if (!ok)
        {
            return false;
        }

        context.PlannerMailLogs.Add(new PlannerMailLog
        {
            TaskId = task.Id,
            DueDate = due,
            Kind = kind,
            UserId = settings.UserId,
            OrganizationAccountId = settings.OrganizationAccountId,
            SentAt = timeProvider.GetUtcNow().UtcDateTime
        });
        // Saving on the caller's context also commits any other pending changes already tracked
        // there.
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Uses its own context, which is disposed on return, so the returned entity is only suitable
    /// for reading.
    /// </summary>
    private async Task<PlannerMailSettings?> LoadMailSettingsEntityAsync(CancellationToken cancellationToken)
    {
        var user = EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.PlannerMailSettings
            .FirstOrDefaultAsync(row => row.UserId == user.Id, cancellationToken);
    }

    /// <summary>
    /// Builds a UTF-8 plain-text message and sends it over a fresh SmtpClient connection. The outer
    /// catch converts any exception into (false, description). The inner catch singles out failures
    /// to decrypt the stored password so the user is told to re-enter it.
    /// </summary>
    private async Task<(bool Ok, string? Message)> SendMailAsync(
        PlannerMailSettings settings,
        string subject,
        string body,
        CancellationToken cancellationToken)
    {
        try
        {
            string password;
            try
            {
                // With no stored secret the password is empty. It is used only if a username is
                // set.
                password = string.IsNullOrEmpty(settings.PasswordProtected)
                    ? string.Empty
                    : SecretProtector.Unprotect(settings.PasswordProtected);
            }
            catch (Exception exception)
            {
                LogMailFailure(logger, exception);
                return (false, "Nie udało się odszyfrować hasła SMTP (DPAPI). Wpisz hasło ponownie i zapisz.");
            }

            var from = settings.FromAddress?.Trim();
            var to = settings.ToAddress?.Trim();
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            {
                return (false, "Adres nadawcy i odbiorcy są wymagane.");
            }

            // Security is normalized and port-adjusted again at send time, so a row whose stored
            // mode does not fit its port is still sent with a matching mode.
            var security = CoerceMailSecurityForPort(settings.Port, NormalizeMailSecurity(settings.Security));

            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new TextPart("plain")
            {
                Text = body
            };
            message.Body.ContentType.Charset = Encoding.UTF8.WebName;

            using var client = new SmtpClient();
            // Any mode other than SSL or STARTTLS connects without encryption.
            var secureSocket = security switch
            {
                "SSL" => SecureSocketOptions.SslOnConnect,
                "STARTTLS" => SecureSocketOptions.StartTls,
                _ => SecureSocketOptions.None
            };

            await client.ConnectAsync(settings.Host, settings.Port, secureSocket, cancellationToken);
            // Authentication happens only when a username is set; otherwise mail is sent without
            // logging in.
            if (!string.IsNullOrWhiteSpace(settings.Username))
            {
                await client.AuthenticateAsync(settings.Username, password, cancellationToken);
            }

            await client.SendAsync(message, cancellationToken);
            await client.DisconnectAsync(quit: true, cancellationToken);
            return (true, string.Empty);
        }
        catch (Exception exception)
        {
            LogMailFailure(logger, exception);
            return (false, DescribeSmtpFailure(settings, exception));
        }
    }

    /// <summary>
    /// Overrides security modes that cannot work on the well-known ports. For example, (465,
    /// "STARTTLS") returns "SSL", and (587, "NONE") returns "STARTTLS". Every other combination,
    /// such as (25, "NONE"), is returned unchanged.
    /// </summary>
    private static string CoerceMailSecurityForPort(int port, string security)
    {
        if (port == 465 && security is "NONE" or "STARTTLS")
        {
            return "SSL";
        }

        if (port == 587 && security == "NONE")
        {
            return "STARTTLS";
        }

        return security;
    }

    /// <summary>
    /// Uses the innermost exception's message and adds a port-specific hint when the stored
    /// Security value, compared case-insensitively, conflicts with port 465 or 587. Otherwise it
    /// just prefixes "SMTP:".
    /// </summary>
    private static string DescribeSmtpFailure(PlannerMailSettings settings, Exception exception)
    {
        var message = exception.GetBaseException().Message;
        if (settings.Port == 465 && !string.Equals(settings.Security, "SSL", StringComparison.OrdinalIgnoreCase))
        {
            return $"Port 465 wymaga SSL (nie „Brak” ani STARTTLS). Ustaw zabezpieczenie na SSL. Szczegóły: {message}";
        }

        if (settings.Port == 587 && string.Equals(settings.Security, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            return $"Port 587 zwykle wymaga STARTTLS. Zmień zabezpieczenie i spróbuj ponownie. Szczegóły: {message}";
        }

        return $"SMTP: {message}";
    }
}
