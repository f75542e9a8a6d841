/*
 * Builds a read-only diagnostics snapshot from options (app version, environment name), the
 * runtime (runtime version, OS, attached debugger) and the SQLite database file at the configured
 * path. The file supplies the size, a short-lived connection supplies the engine version, and
 * FormatBytes supplies the readable size. All work runs synchronously, and the result is wrapped
 * in a completed task.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Configuration;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class AdminDiagnosticsService : IAdminDiagnosticsService
{
    private readonly IAppPaths _appPaths;
    private readonly IOptions<BranotoOptions> _options;
    private readonly IOptions<UpdateOptions> _updateOptions;

    public AdminDiagnosticsService(IAppPaths appPaths, IOptions<BranotoOptions> options, IOptions<UpdateOptions> updateOptions)
    {
        _appPaths = appPaths;
        _options = options;
        _updateOptions = updateOptions;
    }

    public Task<DiagnosticsSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing file gives a null size, and the readable size is then null as well.
        var databaseSize = File.Exists(_appPaths.DatabasePath)
            ? new FileInfo(_appPaths.DatabasePath).Length
            : (long?)null;

        string? databaseProvider = "sqlite";
        string? databaseVersion = null;
        // Opening a SqliteConnection in its default mode would create a missing file, so the
        // connection is only attempted when the file already exists.
        if (File.Exists(_appPaths.DatabasePath))
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_appPaths.DatabasePath}");
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT sqlite_version()";
                databaseVersion = command.ExecuteScalar()?.ToString();
            }
            catch
            {
                // If opening or querying the database fails, the version is left null and the rest
                // of the snapshot is still returned.
                databaseVersion = null;
            }
        }

        return Task.FromResult(new DiagnosticsSnapshot(
            AppVersion: _updateOptions.Value.CurrentVersion,
            RuntimeVersion: Environment.Version.ToString(),
            OsDescription: RuntimeInformation.OSDescription,
            EnvironmentName: _options.Value.EnvironmentName,
            IsDebug: System.Diagnostics.Debugger.IsAttached,
            DatabasePath: _appPaths.DatabasePath,
            DatabaseDriver: databaseProvider,
            DatabaseVersion: databaseVersion,
            DatabaseSizeBytes: databaseSize,
            DatabaseSizeHuman: databaseSize.HasValue ? FormatBytes(databaseSize.Value) : null));
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or GB, the largest unit, is reached. For
    /// example, 1536 gives 1.5 KB and 5 TB gives 5120 GB. Values under 1024 print the raw integer
    /// with B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var value = (double)bytes;
        string[] units = ["B", "KB", "MB", "GB"];
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{bytes} {units[unitIndex]}"
            : $"{value:0.#} {units[unitIndex]}";
    }
}
