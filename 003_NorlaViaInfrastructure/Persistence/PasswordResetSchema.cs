/*
 * Makes sure password_reset_tokens has the shape the application expects. An existing table
 * lacking user_id is dropped and recreated. The table is created if absent, and a unique index
 * then limits it to one token row per user. The order matters: drop, then create, then index.
 * Otherwise CREATE TABLE IF NOT EXISTS would keep the old table and the index on user_id would
 * fail.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Ensures <c>password_reset_tokens</c> exists before EF queries. An older table without
/// <c>user_id</c> is dropped; this schema uses
/// <c>id INTEGER PRIMARY KEY</c> plus required columns such as <c>requested_at</c>.
/// </summary>
internal static class PasswordResetSchema
{
    public static async Task EnsureAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        // The drop happens only when the table exists but has no user_id column. A table with
        // user_id is kept as it is, whatever its other columns are.
        var tableExists = await TableExistsAsync(connection, "password_reset_tokens", cancellationToken);
        if (tableExists && !await HasColumnAsync(connection, "password_reset_tokens", "user_id", cancellationToken))
        {
            // Table holds transient codes only; drop incompatible schema from older builds.
            await using var drop = connection.CreateCommand();
            drop.CommandText = "DROP TABLE password_reset_tokens;";
            await drop.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var create = connection.CreateCommand())
        {
            // attempt_count and request_count default to 0, and consumed_at stays NULL until the
            // code is used.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS password_reset_tokens (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    user_id INTEGER NOT NULL,
                    code_hash TEXT NOT NULL,
                    expires_at TEXT NOT NULL,
                    attempt_count INTEGER NOT NULL DEFAULT 0,
                    request_count INTEGER NOT NULL DEFAULT 0,
                    window_started_at TEXT NOT NULL,
                    requested_at TEXT NOT NULL,
                    consumed_at TEXT NULL
                );
                """;
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        await using var index = connection.CreateCommand();
        // The unique index means each user holds at most one row, so a new reset request has to
        // reuse or replace that user's existing row rather than add another.
        index.CommandText = """
            CREATE UNIQUE INDEX IF NOT EXISTS ix_password_reset_tokens_user_id
                ON password_reset_tokens(user_id);
            """;
        await index.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<bool> TableExistsAsync(
        DbConnection connection,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        // SQLite accepts the $name parameter prefix, bound below by the same name.
        check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1;";
        var param = check.CreateParameter();
        param.ParameterName = "$name";
        param.Value = tableName;
        check.Parameters.Add(param);

        var result = await check.ExecuteScalarAsync(cancellationToken);
        return result is not null and not DBNull;
    }

    private static async Task<bool> HasColumnAsync(
        DbConnection connection,
        string tableName,
        string columnName,
        CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        // Returns true on the first column whose name at ordinal 1 matches without regard to case.
        // A missing table returns no rows and so gives false.
        check.CommandText = $"PRAGMA table_info({tableName});";

        await using var reader = await check.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
