/*
 * Stores two kinds of global settings: yearly contribution limits and notification templates. Each
 * call opens its own context from the factory. Reads first check that the table exists and return
 * an empty list if it does not, so they work before the schema is created. Writes skip that check
 * and instead require a current account membership that can manage. Limits are upserted by tax
 * year, templates are toggled by notification type, and timestamps are UTC from the injected
 * TimeProvider.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class GlobalConfigService : IGlobalConfigService
{
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IAccountContext _accountContext;
    private readonly TimeProvider _timeProvider;

    public GlobalConfigService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IAccountContext accountContext,
        TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _accountContext = accountContext;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Only the contribution limits table is checked; the notification templates table is not part
    /// of readiness.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await AuditLogService.TableExistsAsync(context, "global_contribution_limits", cancellationToken);
    }

    public async Task<IReadOnlyList<ContributionLimitDto>> ListContributionLimitsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "global_contribution_limits", cancellationToken))
        {
            return [];
        }

        // Rows come back newest tax year first. No tracking is needed because rows are only
        // projected to DTOs.
        return await context.GlobalContributionLimits
            .AsNoTracking()
            .OrderByDescending(row => row.TaxYear)
            .Select(row => new ContributionLimitDto(row.TaxYear, row.IkeLimit, row.IkzeLimit, row.IkzeJdgLimit, row.OipeLimit))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Tax year is the key. An existing row has all four limits overwritten and UpdatedAt
    /// refreshed, keeping CreatedAt. Otherwise a new row is added with both timestamps set to the
    /// same instant.
    /// </summary>
    public async Task UpsertContributionLimitAsync(ContributionLimitDto limit, CancellationToken cancellationToken = default)
    {
        // The check runs before any context is created, so an unauthorized caller never touches
        // the database.
        RequireAdmin();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // The row is loaded and saved on the same tracked context, so the property changes below
        // are persisted by SaveChanges without an explicit Update.
        var existing = await context.GlobalContributionLimits.FirstOrDefaultAsync(candidate => candidate.TaxYear == limit.TaxYear, cancellationToken);
        if (existing is null)
        {
            context.GlobalContributionLimits.Add(new GlobalContributionLimit
            {
                TaxYear = limit.TaxYear,
                IkeLimit = limit.IkeLimit,
                IkzeLimit = limit.IkzeLimit,
                IkzeJdgLimit = limit.IkzeJdgLimit,
                OipeLimit = limit.OipeLimit,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        else
        {
            existing.IkeLimit = limit.IkeLimit;
            existing.IkzeLimit = limit.IkzeLimit;
            existing.IkzeJdgLimit = limit.IkzeJdgLimit;
            existing.OipeLimit = limit.OipeLimit;
            existing.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<NotificationPreferenceDto>> ListTemplatesAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "notification_templates", cancellationToken))
        {
            return [];
        }

        // The template's IsEnabled value fills both of the last two DTO arguments.
        return await context.NotificationTemplates
            .AsNoTracking()
            .OrderBy(template => template.NotificationType)
            .Select(template => new NotificationPreferenceDto(template.NotificationType, template.Name, template.DaysBefore, template.IsEnabled, template.IsEnabled))
            .ToListAsync(cancellationToken);
    }

    public async Task SetTemplateEnabledAsync(string notificationType, bool enabled, CancellationToken cancellationToken = default)
    {
        // As with limits, the admin check runs before the database is opened.
        RequireAdmin();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown notification type throws InvalidOperationException, and nothing is saved.
        var template = await context.NotificationTemplates.FirstOrDefaultAsync(candidate => candidate.NotificationType == notificationType, cancellationToken)
            ?? throw new InvalidOperationException("Nie znaleziono szablonu powiadomienia.");
        template.IsEnabled = enabled;
        template.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Shared by both write methods. It throws UnauthorizedAccessException when there is no current
    /// membership or it lacks CanManage.
    /// </summary>
    private void RequireAdmin()
    {
        var membership = _accountContext.Current;
        if (membership is null || !membership.CanManage)
        {
            throw new UnauthorizedAccessException("Brak uprawnień do konfiguracji globalnej.");
        }
    }
}
