/*
 * Brings a SQLite database up to the insurance schema in one pass that can safely repeat on every
 * start. EnsureAsync opens the context's connection if needed and creates the insurances table. It
 * then adds insurance_id to pf_transactions, copies legacy asset insurance values into insurances
 * rows, and finally tries to drop the legacy asset columns. Every step runs raw DbCommand objects
 * on that one connection. HasColumnAsync and TableExistsAsync decide what still needs doing, so
 * repeated runs add no second table, column or duplicate backfilled row.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Idempotent schema for the "Ubezpieczenia" feature (replaces 1:1
/// Asset.InsuranceNumber / InsuranceExpiryDate columns — those move into
/// `insurances` rows). Also patches `pf_transactions` with a nullable
/// `insurance_id` column so expense entries can be linked to a policy.
///
/// Existing `assets.insurance_*` values are backfilled into `insurances`,
/// after which the legacy columns are dropped where SQLite allows it.
/// </summary>
internal static class InsurancesSchema
{
    public static async Task EnsureAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        // Opens the connection only when it is not already open, so one context and connection can
        // be shared by several patch steps in a row.
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using (var create = connection.CreateCommand())
        {
            // IF NOT EXISTS leaves an existing insurances table untouched, even if its columns
            // differ from this definition. Dates and timestamps are TEXT, and the flags are
            // INTEGER 0/1 defaulting to 1.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS insurances (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    account_id INTEGER NOT NULL,
                    user_id INTEGER NOT NULL,
                    name TEXT NOT NULL,
                    insurance_type TEXT NOT NULL,
                    insurer_name TEXT NOT NULL,
                    policy_number TEXT NULL,
                    start_date TEXT NULL,
                    end_date TEXT NULL,
                    premium_amount REAL NULL,
                    currency TEXT NOT NULL,
                    asset_id INTEGER NULL,
                    reminder_enabled INTEGER NOT NULL DEFAULT 1,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    note TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                """;
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        // Add nullable insurance_id column on pf_transactions if it doesn't already
        // exist. SQLite's ALTER TABLE rejects NOT NULL constraints without DEFAULT,
        // so we keep this column nullable from day one.
        await EnsureColumnAsync(connection, "pf_transactions", "insurance_id",
            "ALTER TABLE pf_transactions ADD COLUMN insurance_id INTEGER NULL;",
            cancellationToken);

        // Backfill rows from assets that still have legacy insurance_number /
        // insurance_expiry_date values. Runs for every account; each asset is
        // matched against `insurances` by asset_id plus policy_number (or
        // end_date when there is no policy number).
        await BackfillFromAssetsAsync(connection, cancellationToken);

        // This step must come after the backfill. Dropping first would make
        // BackfillFromAssetsAsync find neither legacy column and copy nothing.
        await TryDropAssetInsuranceColumnsAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Runs the caller's ALTER statement only when HasColumnAsync cannot find the column, so
    /// calling it again after success does nothing.
    /// </summary>
    private static async Task EnsureColumnAsync(
        DbConnection connection, string tableName, string columnName,
        string alterSql, CancellationToken cancellationToken)
    {
        if (await HasColumnAsync(connection, tableName, columnName, cancellationToken))
        {
            return;
        }

        await using var alter = connection.CreateCommand();
        alter.CommandText = alterSql;
        await alter.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<bool> HasColumnAsync(
        DbConnection connection, string tableName, string columnName,
        CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        check.CommandText = $"PRAGMA table_info({tableName});";

        await using var reader = await check.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // The comparison ignores case, so a column stored as INSURANCE_ID still counts as
            // present.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<bool> TableExistsAsync(
        DbConnection connection, string tableName, CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        // Restricting type to 'table' keeps an index or view of the same name from being taken for
        // the table.
        check.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;";
        var p = check.CreateParameter();
        p.ParameterName = "@name";
        p.Value = tableName;
        check.Parameters.Add(p);
        var v = await check.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync gives null when the query returns no row, and that null means the
        // table is absent.
        return v is not null and not DBNull;
    }

    private static async Task BackfillFromAssetsAsync(
        DbConnection connection, CancellationToken cancellationToken)
    {
        // A database without an assets table has nothing to backfill.
        if (!await TableExistsAsync(connection, "assets", cancellationToken))
        {
            return;
        }

        var hasNumberColumn = await HasColumnAsync(connection, "assets", "insurance_number", cancellationToken);
        var hasExpiryColumn = await HasColumnAsync(connection, "assets", "insurance_expiry_date", cancellationToken);
        var hasInsuranceColumns = hasNumberColumn || hasExpiryColumn;
        // A missing legacy column is swapped for a literal NULL, so the query still compiles when
        // only one column exists. For example, with only insurance_expiry_date present, the number
        // test becomes NULL IS NOT NULL, which is false, so only assets with an expiry are picked.
        var numberExpr = hasNumberColumn ? "a.insurance_number" : "NULL";
        var expiryExpr = hasExpiryColumn ? "a.insurance_expiry_date" : "NULL";

        if (!hasInsuranceColumns)
        {
            return;
        }

        await using var select = connection.CreateCommand();
        // An asset qualifies when its number is non-blank after TRIM or its expiry is non-null, so
        // a whitespace-only number with no expiry is skipped. The select list fixes ordinals 0 to
        // 7 for the reads below.
        select.CommandText = $"""
            SELECT a.id, a.account_id, a.user_id, a.name, a.currency,
                   {numberExpr}, {expiryExpr}, a.is_active
            FROM assets a
            WHERE ({numberExpr} IS NOT NULL AND TRIM({numberExpr}) <> '')
               OR {expiryExpr} IS NOT NULL
            """;

        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        // All matching rows are buffered first. A NULL currency becomes PLN, and a NULL is_active
        // counts as inactive.
        var rows = new List<(long assetId, long accountId, int userId, string name, string currency, string? number, string? expiry, bool isActive)>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add((
                assetId: reader.GetInt64(0),
                accountId: reader.GetInt64(1),
                userId: reader.GetInt32(2),
                name: reader.GetString(3),
                currency: reader.IsDBNull(4) ? "PLN" : reader.GetString(4),
                number: reader.IsDBNull(5) ? null : reader.GetString(5),
                expiry: reader.IsDBNull(6) ? null : reader.GetString(6),
                isActive: !reader.IsDBNull(7) && reader.GetInt64(7) != 0));
        }

        // Disposing here releases the reader before the per-row check and insert commands run on
        // the same connection.
        await reader.DisposeAsync();

        foreach (var row in rows)
        {
            // This existence check is what makes the backfill re-runnable, for example after a
            // failed column drop. A row matches on asset_id plus policy number. When there is no
            // policy number, it matches on end_date, where IS treats two NULLs as equal. For
            // example, asset 7 with number " AB12 " binds @policy as 'AB12' and is skipped if
            // asset 7 already has a row with policy_number 'AB12'.
            await using var exists = connection.CreateCommand();
            exists.CommandText = """
                SELECT 1 FROM insurances
                WHERE asset_id = @assetId
                  AND (
                        (@policy IS NOT NULL AND policy_number = @policy)
                     OR (@policy IS NULL AND policy_number IS NULL AND end_date IS @endDate)
                  )
                LIMIT 1;
                """;
            AddParam(exists, "@assetId", row.assetId);
            // NullIfEmpty trims the number, and the insert binds the same trimmed value. This
            // keeps the duplicate check and the stored policy_number consistent.
            AddParam(exists, "@policy", NullIfEmpty(row.number) ?? (object)DBNull.Value);
            AddParam(exists, "@endDate", row.expiry ?? (object)DBNull.Value);
            var present = await exists.ExecuteScalarAsync(cancellationToken);
            if (present is not null and not DBNull)
            {
                continue;
            }

            // A single round-trip ISO 8601 UTC timestamp is used for both created_at and
            // updated_at, so a new row starts with the two equal.
            var now = DateTime.UtcNow.ToString("O");
            await using var insert = connection.CreateCommand();
            // start_date, premium_amount and note stay NULL because the asset select provides none
            // of them. Reminders are switched on for every backfilled row.
            insert.CommandText = """
                INSERT INTO insurances (
                    account_id, user_id, name, insurance_type, insurer_name,
                    policy_number, start_date, end_date, premium_amount, currency,
                    asset_id, reminder_enabled, is_active, note, created_at, updated_at)
                VALUES (
                    @accountId, @userId, @name, @type, @insurer,
                    @policy, NULL, @endDate, NULL, @currency,
                    @assetId, 1, @isActive, NULL, @createdAt, @updatedAt);
                """;
            AddParam(insert, "@accountId", row.accountId);
            AddParam(insert, "@userId", row.userId);
            AddParam(insert, "@name", row.name);
            // Every backfilled row gets type VEHICLE_OC and the insurer "—". The dash satisfies
            // the NOT NULL insurer_name column, since the asset select reads no insurer.
            AddParam(insert, "@type", "VEHICLE_OC");
            AddParam(insert, "@insurer", "—");
            AddParam(insert, "@policy", NullIfEmpty(row.number) ?? (object)DBNull.Value);
            AddParam(insert, "@endDate", row.expiry ?? (object)DBNull.Value);
            // The reader only replaced a NULL currency, so an empty or whitespace currency also
            // falls back to PLN here.
            AddParam(insert, "@currency", string.IsNullOrWhiteSpace(row.currency) ? "PLN" : row.currency);
            AddParam(insert, "@assetId", row.assetId);
            AddParam(insert, "@isActive", row.isActive ? 1 : 0);
            AddParam(insert, "@createdAt", now);
            AddParam(insert, "@updatedAt", now);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Once we no longer use the columns from Asset entity, dropping them is
    /// optional. We try the drop here (SQLite supports DROP COLUMN since 3.35)
    /// so a legacy DB clears the columns.
    /// Failure is silently ignored — the migration leaves the columns in that
    /// case.
    /// </summary>
    private static async Task TryDropAssetInsuranceColumnsAsync(
        DbConnection connection, CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "assets", cancellationToken))
        {
            return;
        }

        // Each column is checked and dropped on its own. One can be dropped while the other
        // remains, and the next run tries the remaining one again.
        foreach (var column in new[] { "insurance_number", "insurance_expiry_date" })
        {
            if (!await HasColumnAsync(connection, "assets", column, cancellationToken))
            {
                continue;
            }

            try
            {
                await using var drop = connection.CreateCommand();
                drop.CommandText = $"ALTER TABLE assets DROP COLUMN {column};";
                await drop.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
                // ignore — column will remain.
            }
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, and otherwise the trimmed text. For
    /// example, " AB12 " becomes "AB12" and "   " becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Binds one named parameter on the command. Callers pass DBNull.Value rather than null
    /// whenever SQL NULL is meant.
    /// </summary>
    private static void AddParam(DbCommand command, string name, object? value)
    {
        var p = command.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        command.Parameters.Add(p);
    }
}
