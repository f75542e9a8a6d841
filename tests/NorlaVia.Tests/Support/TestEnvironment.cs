using System.Runtime.CompilerServices;

namespace NorlaVia.Tests.Support;

/// <summary>
/// Testy nie czytają poczty ani sekretów z maszyny: bez zmiennych SMTP_*/BRANOTO_SMTP_* i BRANOTO_LICENSE_SECRET,
/// a katalog danych użytkownika (producer-mail.env w LocalApplicationData) leży w katalogu tymczasowym.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test composes the app.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // ToList snapshots the keys before variables are removed.
        foreach (var key in Environment.GetEnvironmentVariables().Keys.Cast<string>()
                     .Where(key => key.StartsWith("SMTP_", StringComparison.OrdinalIgnoreCase)
                         || key.StartsWith("BRANOTO_SMTP_", StringComparison.OrdinalIgnoreCase)
                         || key.Equals("BRANOTO_LICENSE_SECRET", StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            Environment.SetEnvironmentVariable(key, null);
        }

        // One shared folder for all tests. HOME and XDG_DATA_HOME both point there, so
        // LocalApplicationData resolves inside temp on Unix-like systems.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norlavia-tests", "home")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("HOME", home);
    }
}
