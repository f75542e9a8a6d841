using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Adds <c>pf_accounts.is_default</c> when missing. Legacy databases may predate the column.
/// </summary>
internal static class PfAccountsSchema
{
    public static async Task EnsureIsDefaultColumnAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA table_info(pf_accounts);";
        await using var reader = await check.ExecuteReaderAsync(cancellationToken);

        // The scan stops at the first column named is_default, compared without regard to case,
        // and skips the ALTER when it is found.
        var hasColumn = false;
        while (await reader.ReadAsync(cancellationToken))
        {
            if (string.Equals(reader.GetString(1), "is_default", StringComparison.OrdinalIgnoreCase))
            {
                hasColumn = true;
                break;
            }
        }

        await reader.DisposeAsync();
        if (hasColumn)
        {
            return;
        }

        await using var alter = connection.CreateCommand();
        // NOT NULL with DEFAULT 0 gives every existing account is_default = 0.
        alter.CommandText = "ALTER TABLE pf_accounts ADD COLUMN is_default INTEGER NOT NULL DEFAULT 0;";
        await alter.ExecuteNonQueryAsync(cancellationToken);
    }
}
