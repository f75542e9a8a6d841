using Microsoft.Data.Sqlite;
using NorlaVia.Application.Abstractions;

namespace NorlaVia.Infrastructure.Foundation;

/// <summary>
/// Sprawdza bazę główną bez jej tworzenia: plik musi istnieć (tworzy go InstallBootstrap),
/// a tabele logowania i konta — być na miejscu. Pozostałe tabele uzupełnia <see cref="ILocalSchemaPatcher"/>.
/// </summary>
internal sealed class DatabaseProbe(IAppPaths appPaths) : IDatabaseProbe
{
    /// <summary>
    /// All of these must exist for the probe to pass. Names are compared case-insensitively.
    /// </summary>
    private static readonly string[] RequiredTables = ["users", "accounts", "account_users", "modules", "pf_accounts", "pf_categories", "pf_transactions"];

    public async Task<DatabaseProbeResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // The file is checked first because a read-only open is never allowed to create it.
        if (!File.Exists(appPaths.DatabasePath))
        {
            return DatabaseProbeResult.Unavailable($"Brak bazy danych: {appPaths.DatabasePath}. Uruchom instalator (InstallBootstrap).", RequiredTables);
        }

        try
        {
            // Read-only mode keeps the probe from changing the file. Disabling pooling releases
            // the file handle when the connection is disposed.
            var builder = new SqliteConnectionStringBuilder { DataSource = appPaths.DatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var command = connection.CreateCommand())
            {
                // Only real tables are listed, so a view with a required name does not count.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    existing.Add(reader.GetString(0));
                }
            }

            // The missing names are returned so the caller can report or patch them.
            var missing = RequiredTables.Where(table => !existing.Contains(table)).ToArray();
            return missing.Length == 0
                ? DatabaseProbeResult.Available()
                : DatabaseProbeResult.Unavailable($"Baza danych nie ma wymaganych tabel: {string.Join(", ", missing)}.", missing);
        }
        catch (SqliteException ex)
        {
            // Only SQLite errors become Unavailable. Other exceptions propagate.
            return DatabaseProbeResult.Unavailable($"Nie można otworzyć bazy danych: {ex.Message}");
        }
    }
}
