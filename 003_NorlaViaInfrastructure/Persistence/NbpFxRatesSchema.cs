/*
 * Adds the show_in_dictionary flag to nbp_fx_rates when the table exists without it. It marks a
 * fixed set of currency codes as shown only at the moment the column is added, so later runs never
 * overwrite flags changed afterwards. IsDefaultDictionaryCode offers the same code set to callers,
 * compared without regard to case.
 */
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Ensures <c>show_in_dictionary</c> exists on <c>nbp_fx_rates</c> before EF queries,
/// seeding the default dictionary codes when the column is added.
/// </summary>
internal static class NbpFxRatesSchema
{
    public static readonly string[] DefaultDictionaryCodes = ["PLN", "EUR", "USD", "GBP", "CHF"];

    /// <summary>
    /// Matches without regard to case, so "eur" and "EUR" both return true and "SEK" returns false.
    /// </summary>
    public static bool IsDefaultDictionaryCode(string code) =>
        DefaultDictionaryCodes.Contains(code, StringComparer.OrdinalIgnoreCase);

    public static async Task EnsureShowInDictionaryColumnAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA table_info(nbp_fx_rates);";
        await using var reader = await check.ExecuteReaderAsync(cancellationToken);

        var tableExists = false;
        var hasColumn = false;
        while (await reader.ReadAsync(cancellationToken))
        {
            tableExists = true;
            if (string.Equals(reader.GetString(1), "show_in_dictionary", StringComparison.OrdinalIgnoreCase))
            {
                hasColumn = true;
                break;
            }
        }

        await reader.DisposeAsync();
        // A missing table is left alone, and a table that already has the column needs no change.
        if (!tableExists || hasColumn)
        {
            return;
        }

        await using var alter = connection.CreateCommand();
        // DEFAULT 0 fills every existing row with 0, so all codes start hidden before the seed
        // step.
        alter.CommandText = "ALTER TABLE nbp_fx_rates ADD COLUMN show_in_dictionary INTEGER NOT NULL DEFAULT 0;";
        await alter.ExecuteNonQueryAsync(cancellationToken);

        await using var seed = connection.CreateCommand();
        // UPPER makes the match case-insensitive, like IsDefaultDictionaryCode, and the list holds
        // the same five codes as DefaultDictionaryCodes.
        seed.CommandText = """
            UPDATE nbp_fx_rates
            SET show_in_dictionary = 1
            WHERE UPPER(code) IN ('PLN', 'EUR', 'USD', 'GBP', 'CHF');
            """;
        await seed.ExecuteNonQueryAsync(cancellationToken);
    }
}
