/*
 * Writes and reads audit-log rows in a SQLite database, using a fresh context from the factory for
 * each call. Both writing and querying first check that the audit_logs table exists. Without that
 * table, writes are silently dropped and queries return an empty list. Each new row takes its user
 * from the current session and its account from the account context. Queries filter and sort
 * newest first, cap the row count, then look up usernames in a second query.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class AuditLogService(IDbContextFactory<BranotoDbContext> contextFactory, IUserSession userSession, IAccountContext accountContext,
    TimeProvider timeProvider) : IAuditLogService
{
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await TableExistsAsync(context, "audit_logs", cancellationToken);
    }

    public async Task WriteAsync(string action, string? details = null, string? eventType = null, string? sourceModule = null, string result = "SUCCESS", CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await TableExistsAsync(context, "audit_logs", cancellationToken))
            return;
        // One timestamp is read here and used for both CreatedAt and EventTimestampUtc, so the two
        // always match.
        var now = timeProvider.GetUtcNow().UtcDateTime;

        context.AuditLogs.Add(new AuditLog
        {
            UserId = userSession.CurrentUser?.Id ?? 0,
            Action = action,
            Details = details,
            CreatedAt = now,
            EventUuid = Guid.NewGuid().ToString("D"),
            EventTimestampUtc = now,
            SourceModule = sourceModule,
            EventType = eventType ?? action,
            Result = result,
            OrganizationAccountId = accountContext.Current?.AccountId,
            ActorType = "user",
            UserAgent = "NorlaVia.Desktop",
        });

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AuditLogEntryDto>> QueryAsync(AuditLogQuery query, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await TableExistsAsync(context, "audit_logs", cancellationToken))
            return [];
        // The page size is clamped, so 0 becomes 1 and 500 becomes 200. There is no offset, so
        // only the newest pageSize matching rows are ever returned.
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var source = context.AuditLogs.AsNoTracking().AsQueryable();

        if (query.UserId is { } userId)
            source = source.Where(log => log.UserId == userId);
        if (!string.IsNullOrWhiteSpace(query.Action))
            source = source.Where(log => log.Action == query.Action);
        if (!string.IsNullOrWhiteSpace(query.EventType))
            source = source.Where(log => log.EventType == query.EventType);
        if (!string.IsNullOrWhiteSpace(query.Result))
            source = source.Where(log => log.Result == query.Result);
        if (!string.IsNullOrWhiteSpace(query.SourceModule))
            source = source.Where(log => log.SourceModule == query.SourceModule);
        // Both From and To are inclusive bounds on CreatedAt, and either may be left open.
        if (query.From is { } from)
            source = source.Where(log => log.CreatedAt >= from);
        if (query.To is { } to)
            source = source.Where(log => log.CreatedAt <= to);

        var rows = await source.OrderByDescending(log => log.CreatedAt)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
        // Usernames are fetched in one batch for the distinct user ids on this page. Ids with no
        // user row, such as 0, get a null username from GetValueOrDefault.
        var userIds = rows.Select(row => row.UserId).Distinct().ToList();
        var usernames = await context.Users.AsNoTracking()
            .Where(user => userIds.Contains(user.Id))
            .ToDictionaryAsync(user => user.Id, user => user.Username, cancellationToken);

        return rows.Select(row => new AuditLogEntryDto(
                row.Id,
                row.UserId,
                usernames.GetValueOrDefault(row.UserId),
                row.Action,
                row.EventType,
                row.SourceModule,
                row.Result,
                row.Details,
                row.IpAddress,
                row.CreatedAt))
            .ToList();
    }

    internal static async Task<bool> TableExistsAsync(BranotoDbContext context, string tableName, CancellationToken cancellationToken)
    {
        await using var command = context.Database.GetDbConnection().CreateCommand();
        // The command runs on the context's own connection, which must be open before the command
        // can execute.
        if (command.Connection!.State != System.Data.ConnectionState.Open)
            await command.Connection.OpenAsync(cancellationToken);
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = tableName;
        command.Parameters.Add(parameter);
        // ExecuteScalarAsync yields null when the query returns no row, so any non-null value
        // means a table with this exact name exists.
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is not null;
    }
}
