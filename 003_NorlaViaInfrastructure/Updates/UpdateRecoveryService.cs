/*
 * Rolls back an update that was interrupted after it began changing the installation, using the
 * state file and the run report kept in the updates directory. RecoverInterruptedUpdateAsync reads
 * current-update.json and decides from its step whether rollback is needed. It then takes an
 * exclusive lock file and restores application files and the SQLite database from the report's
 * backup directory. Finally it rewrites the report as a completed rollback and marks the state
 * completed, so a later call returns false.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Updates;

namespace NorlaVia.Infrastructure.Updates;

internal sealed class UpdateRecoveryService(IAppPaths appPaths, TimeProvider timeProvider) : IUpdateRecoveryService
{
    /// <summary>
    /// Only the run id and the last recorded step are read; other properties in the state file are
    /// ignored.
    /// </summary>
    private sealed class UpdateState
    {
        public required string RunId { get; init; }
        public required string Step { get; init; }
    }

    /// <summary>
    /// Snake-case names and snake-case enum strings let the report be read and written back with
    /// the same property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    public async Task<bool> RecoverInterruptedUpdateAsync(CancellationToken cancellationToken = default)
    {
        var statePath = Path.Combine(appPaths.UpdatesDirectory, "current-update.json");
        if (!File.Exists(statePath)) return false;

        UpdateState? state;
        await using (var stateStream = File.OpenRead(statePath))
        {
            state = await JsonSerializer.DeserializeAsync<UpdateState>(stateStream, JsonOptions, cancellationToken);
        }

        // Steps at or before wait_for_application in UpdateExecutor.InstallSteps need no rollback.
        // A step missing from the array gives index -1, which never exceeds that threshold, so it
        // also returns false.
        if (state is null || state.Step == "completed"
            || Array.IndexOf(UpdateExecutor.InstallSteps, state.Step) <= Array.IndexOf(UpdateExecutor.InstallSteps, "wait_for_application")) return false;
        var reportPath = Path.Combine(appPaths.UpdatesDirectory, "reports", $"update-report-{state.RunId}.json");
        // Past that point, rollback depends on the report's backup and paths, so a missing report
        // throws instead of returning false.
        if (!File.Exists(reportPath))
            throw new InvalidDataException("Wykryto przerwaną aktualizację bez raportu umożliwiającego rollback.");

        UpdateExecutionReport? report;
        await using (var reportStream = File.OpenRead(reportPath))
        {
            report = await JsonSerializer.DeserializeAsync<UpdateExecutionReport>(reportStream, JsonOptions, cancellationToken);
        }

        if (report is null) throw new InvalidDataException("Raport przerwanej aktualizacji jest pusty.");

        var lockPath = Path.Combine(appPaths.UpdatesDirectory, "update.lock");
        // Opened with FileShare.None and held until the method returns, so any other attempt to
        // open update.lock during recovery fails.
        await using var updateLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        var files = Path.Combine(report.BackupDirectory, "files");
        var databaseBackup = Path.Combine(report.BackupDirectory, "database.sqlite.bak");
        // Application files are deleted only when a file backup exists to replace them.
        if (Directory.Exists(files))
        {
            DeleteApplicationFiles(report.ApplicationDirectory);
            await RestoreFilesAsync(files, report.ApplicationDirectory, cancellationToken);
        }
        if (File.Exists(databaseBackup))
        {
            // Pooled connections are released so the file can be overwritten. The WAL and SHM
            // files are removed so they are not applied to the restored copy, and File.Delete does
            // not throw when they are absent.
            SqliteConnection.ClearAllPools();
            File.Delete(report.DatabasePath + "-wal");
            File.Delete(report.DatabasePath + "-shm");
            await CopyFileAsync(databaseBackup, report.DatabasePath, cancellationToken);
            await AssertIntegrityAsync(report.DatabasePath, cancellationToken);
        }

        report.Status = UpdateExecutionStatus.FailedRollbackCompleted;
        report.RollbackExecuted = true;
        report.FailureStep = state.Step;
        report.FailureMessage = "Automatyczny rollback po przerwaniu procesu aktualizacji.";
        report.FinishedAt = timeProvider.GetUtcNow();
        report.Warnings.Add("Odzyskano stan po niekompletnej aktualizacji.");
        // The report is written before the state, so if the process stops in between, the state
        // still names the failed step and recovery runs again.
        await WriteAtomicallyAsync(reportPath, report, cancellationToken);
        await WriteAtomicallyAsync(statePath, new
        {
            report.RunId,
            Step = "completed",
            report.Status,
            report.StartedAt,
            FinishedAt = timeProvider.GetUtcNow(),
            report.BackupDirectory,
            report.PackagePath
        }, cancellationToken);
        return true;
    }

    /// <summary>
    /// Only files are deleted and directories remain. Files under the top-level updater folder are
    /// kept, and reparse-point directories are not entered.
    /// </summary>
    private static void DeleteApplicationFiles(string applicationDirectory)
    {
        foreach (var file in EnumerateFilesWithoutReparsePoints(applicationDirectory))
        {
            var relative = Path.GetRelativePath(applicationDirectory, file);
            if (relative.StartsWith($"updater{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)) continue;
            File.Delete(file);
        }
    }

    private static async Task RestoreFilesAsync(string backupDirectory, string applicationDirectory, CancellationToken cancellationToken)
    {
        foreach (var source in Directory.EnumerateFiles(backupDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(backupDirectory, source);
            // Each backup path is resolved against the application directory and rejected if it
            // would land outside it.
            var destination = ResolveSafePath(applicationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await CopyFileAsync(source, destination, cancellationToken);
        }
    }

    private static async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        await using var input = File.OpenRead(source);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        await input.CopyToAsync(output, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    private static async Task AssertIntegrityAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
        await ((DbConnection)connection).OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns a single "ok" row for a consistent database; any other text is
        // thrown as the error message.
        var result = Convert.ToString(await ((DbCommand)command).ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture);
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Rollback przywrócił niespójną bazę: {result}");
    }

    /// <summary>
    /// Serializes to a uniquely named temporary file and then moves it over the target, so a failed
    /// or cancelled serialization leaves the existing file untouched.
    /// </summary>
    private static async Task WriteAtomicallyAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var temporary = $"{path}.tmp-{Guid.NewGuid():N}";
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Walks depth-first with an explicit stack and does not descend into child directories flagged
    /// as reparse points, such as symbolic links or junctions.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesWithoutReparsePoints(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(directory)) yield return file;
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
            }
        }
    }

    private static string ResolveSafePath(string root, string relativePath)
    {
        // The trailing separator stops a sibling such as C:\app2 from passing a prefix check
        // against C:\app.
        var fullRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup zawiera niebezpieczną ścieżkę.");
        return full;
    }
}
