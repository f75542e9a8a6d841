/*
 * Lists notification templates together with the current user's own on/off flag for each type, and
 * stores changes to that flag. GetAsync reads the templates ordered by type and the user's
 * preference rows, then joins them in memory; a type with no row counts as enabled.
 * SetEnabledAsync inserts or updates one preference row for the user and type, stamping UTC times
 * from the injected TimeProvider. Each call opens and disposes its own context from the factory,
 * so no database state is kept between calls.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class NotificationPreferenceService : INotificationPreferenceService
{
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly TimeProvider _timeProvider;

    public NotificationPreferenceService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// The result is whatever AuditLogService.TableExistsAsync reports for notification_templates.
    /// GetAsync checks it before querying, so a database without that table yields an empty list
    /// rather than a failing query.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await AuditLogService.TableExistsAsync(context, "notification_templates", cancellationToken);
    }

    public async Task<IReadOnlyList<NotificationPreferenceDto>> GetAsync(CancellationToken cancellationToken = default)
    {
        // A signed-in user is required; with no session this throws before any context is opened.
        var user = _userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            return Array.Empty<NotificationPreferenceDto>();
        }

        var templates = await context.NotificationTemplates.AsNoTracking()
            .OrderBy(template => template.NotificationType)
            .ToListAsync(cancellationToken);
        // The dictionary is keyed by notification type, so the code expects at most one preference
        // row per user and type.
        var prefs = await context.UserNotificationPreferences.AsNoTracking()
            .Where(pref => pref.UserId == user.Id)
            .ToDictionaryAsync(pref => pref.NotificationType, pref => pref.IsEnabled, cancellationToken);
        return templates.Select(template => new NotificationPreferenceDto(
                template.NotificationType,
                template.Name,
                template.DaysBefore,
                template.IsEnabled,
                !prefs.TryGetValue(template.NotificationType, out var enabled) || enabled))
            .ToList();
    }

    public async Task SetEnabledAsync(
        string notificationType,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // The row is looked up by user and type. If none exists, a new row gets the same time for
        // CreatedAt and UpdatedAt; otherwise only IsEnabled and UpdatedAt change. notificationType
        // is not checked against the templates, so any string is stored as given.
        var row = await context.UserNotificationPreferences.FirstOrDefaultAsync(
            candidate => candidate.UserId == user.Id && candidate.NotificationType == notificationType,
            cancellationToken);
        if (row is null)
        {
            context.UserNotificationPreferences.Add(new UserNotificationPreference
            {
                UserId = user.Id,
                NotificationType = notificationType,
                IsEnabled = enabled,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.IsEnabled = enabled;
            row.UpdatedAt = now;
        }

        // The insert or update is saved in a single SaveChanges call.
        await context.SaveChangesAsync(cancellationToken);
    }
}
