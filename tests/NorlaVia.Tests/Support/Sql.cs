using Microsoft.Data.Sqlite;

namespace NorlaVia.Tests.Support;

/// <summary>Bezpośredni SQL na pliku bazy testu — do przygotowania danych, których nie daje żadne zadanie.</summary>
public static class Sql
{
    public static string Scalar(string databasePath, string sql)
    {
        // Pooling=False so no pooled handle keeps the test's database file open once this call
        // returns.
        using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A NULL result or no row comes back as an empty string.
        return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public static string Scalar(this TestApp app, string sql) => Scalar(app.DatabasePath, sql);
}
