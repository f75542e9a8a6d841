/*
 * Creates the two tables that hold investment position alert thresholds, plus a unique index on
 * each, using IF NOT EXISTS statements so repeated runs change nothing. One settings row holds the
 * enabled flag and default drop percentage for a user and account. Override rows adjust that per
 * portfolio and instrument. Both percentages are stored as TEXT.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Idempotent DDL for invest position alert thresholds.
/// </summary>
internal static class InvestPositionAlertSchema
{
    public static async Task EnsureAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using (var create = connection.CreateCommand())
        {
            // Both CREATE statements go in a single command text and execute together. An
            // override's drop_pct may be NULL, while the settings row always needs
            // default_drop_pct.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS invest_position_alert_settings (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    user_id INTEGER NOT NULL,
                    account_id INTEGER NOT NULL,
                    enabled INTEGER NOT NULL DEFAULT 1,
                    default_drop_pct TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS invest_position_alert_overrides (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    user_id INTEGER NOT NULL,
                    account_id INTEGER NOT NULL,
                    portfolio_id INTEGER NOT NULL,
                    instrument_id INTEGER NOT NULL,
                    enabled INTEGER NOT NULL DEFAULT 1,
                    drop_pct TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                """;
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        // Indexes are created after the tables they reference. This unique index allows at most
        // one settings row per user and account.
        await EnsureIndexAsync(connection,
            "CREATE UNIQUE INDEX IF NOT EXISTS ix_invest_position_alert_settings_user_account ON invest_position_alert_settings(user_id, account_id);",
            cancellationToken);
        // This index allows at most one override per user, account, portfolio and instrument, so a
        // second insert for the same position fails.
        await EnsureIndexAsync(connection,
            "CREATE UNIQUE INDEX IF NOT EXISTS ix_invest_position_alert_overrides_pos ON invest_position_alert_overrides(user_id, account_id, portfolio_id, instrument_id);",
            cancellationToken);
    }

    /// <summary>
    /// Executes whatever DDL text it is given. Idempotency comes only from the IF NOT EXISTS inside
    /// that text.
    /// </summary>
    private static async Task EnsureIndexAsync(System.Data.Common.DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
