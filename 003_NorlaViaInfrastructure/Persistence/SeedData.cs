using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Dane startowe nowej bazy (moduły, szablony…): pliki <c>Persistence/Seed/*.sql</c> wbudowane
/// w zestaw, wykonywane w kolejności nazw zaraz po utworzeniu schematu.
/// </summary>
internal static class SeedData
{
    public static async Task ApplyAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        var assembly = typeof(SeedData).Assembly;
        // Ordinal order by full resource name decides execution order. Numeric prefixes need zero
        // padding: "Seed.10_a.sql" sorts before "Seed.2_b.sql".
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(name => name.Contains(".Seed.", StringComparison.Ordinal) && name.EndsWith(".sql", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            // The name comes from GetManifestResourceNames, so the stream exists.
            await using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            await using var command = connection.CreateCommand();
            // Each file is sent as one command with no surrounding transaction. If a file fails,
            // the files before it stay applied.
            command.CommandText = await reader.ReadToEndAsync(cancellationToken);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
