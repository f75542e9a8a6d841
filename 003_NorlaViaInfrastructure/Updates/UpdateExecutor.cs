/*
 * Installs an update package onto an application directory and its SQLite database as a fixed
 * sequence of named steps, or rehearses it as a dry run that applies migrations only to a database
 * copy. ExecuteAsync holds a file lock for the whole run and drives each step through
 * RunStepAsync. RunStepAsync records timings in a shared UpdateExecutionReport, forwards progress
 * through ProgressTracker and rewrites the report files on disk before and after every step.
 * Backups of the database and application files are taken before anything is replaced. A failure
 * after the application has exited can trigger a rollback from those backups, and the staging
 * folder is removed at the end either way.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Updates;
using Microsoft.Data.Sqlite;

namespace NorlaVia.Infrastructure.Updates;

/// <summary>
/// Stateless between calls: each ExecuteAsync run builds its own report, tracker, run folders and
/// deployed-file list, and the update.lock file keeps two runs, even from separate processes, from
/// overlapping.
/// </summary>
internal sealed class UpdateExecutor : IUpdateExecutor
{
    /// <summary>
    /// A dry run shares the first four install steps and then tests the migrations on the database
    /// backup, so it never waits for the application or touches its files.
    /// </summary>
    private static readonly string[] DryRunSteps =
    [
        "validate_package",
        "precheck",
        "backup_database",
        "stage_package",
        "dry_run_migrations"
    ];

    /// <summary>
    /// The order matters: the database is backed up before the application is awaited, and files
    /// are backed up before deployment. The rollback check in ExecuteAsync compares positions in
    /// this array to decide whether anything has been changed yet.
    /// </summary>
    internal static readonly string[] InstallSteps =
    [
        "validate_package",
        "precheck",
        "backup_database",
        "stage_package",
        "wait_for_application",
        "backup_files",
        "deploy_files",
        "migrate_database",
        "verify"
    ];

    /// <summary>
    /// Used for both report files. Property names and enum values are written in snake_case, so
    /// RunId becomes run_id and a status such as DryRunSuccess becomes dry_run_success.
    /// </summary>
    internal static readonly JsonSerializerOptions ReportJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private readonly IUpdatePackageInspector packageInspector;
    private readonly IAppPaths appPaths;
    private readonly TimeProvider timeProvider;

    public UpdateExecutor(
        IUpdatePackageInspector packageInspector,
        IAppPaths appPaths,
        TimeProvider timeProvider)
    {
        this.packageInspector = packageInspector;
        this.appPaths = appPaths;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns a report in every handled case rather than throwing for a failed step; only a lock
    /// conflict or a failure while preparing folders or writing the first state escapes to the
    /// caller. The status starts as a failure and is only raised once the final step succeeds or a
    /// rollback completes.
    /// </summary>
    public async Task<UpdateExecutionReport> ExecuteAsync(
        UpdateExecutionRequest request,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The updates folder must exist before the lock file can be created inside it.
        Directory.CreateDirectory(appPaths.UpdatesDirectory);
        var lockPath = Path.Combine(appPaths.UpdatesDirectory, "update.lock");
        // The exclusive stream stays open until the method returns, including the catch and
        // finally paths, and is disposed asynchronously afterwards.
        await using var updateLock = AcquireUpdateLock(lockPath);

        var plannedSteps = request.DryRun ? DryRunSteps : InstallSteps;
        var progressTracker = new ProgressTracker(progress, plannedSteps);
        // The run id is a UTC timestamp to the second, a dash and 32 hex digits from a new Guid,
        // so ids sort by start time and never collide. The same id names the backup, staging and
        // report paths.
        var runId = $"{timeProvider.GetUtcNow():yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
        var backupDirectory = Path.Combine(appPaths.UpdatesDirectory, "backups", runId);
        var stagingDirectory = Path.Combine(appPaths.UpdatesDirectory, "staging", runId);
        // Backup folders are kept after the run; only staging is deleted in the finally block.
        Directory.CreateDirectory(backupDirectory);
        Directory.CreateDirectory(stagingDirectory);

        // FailedManualActionRequired is the default outcome, so a failure before the application
        // has exited, or a failed dry run, keeps this status with no rollback attempted.
        var report = new UpdateExecutionReport
        {
            RunId = runId,
            Status = UpdateExecutionStatus.FailedManualActionRequired,
            VersionBefore = request.ExpectedFromVersion,
            PackagePath = Path.GetFullPath(request.PackagePath),
            ApplicationDirectory = Path.GetFullPath(request.ApplicationDirectory),
            DatabasePath = Path.GetFullPath(request.DatabasePath),
            BackupDirectory = backupDirectory,
            StartedAt = timeProvider.GetUtcNow()
        };

        progressTracker.ReportStarting();
        // Writing state before any step leaves a record on disk even if the process dies during
        // validation.
        await SaveStateAndReportAsync(report, "starting", cancellationToken);

        // Assigned by the validate step and read with the null-forgiving operator afterwards. This
        // holds because every later step runs only if validation returned normally with a non-null
        // manifest.
        UpdatePackageInspection? inspection = null;
        var databaseBackupPath = Path.Combine(backupDirectory, "database.sqlite.bak");
        var filesBackupDirectory = Path.Combine(backupDirectory, "files");
        // Filled by DeployPayloadAsync one file at a time, so after a failure mid-deployment it
        // lists exactly the files that were moved into place, which RollbackAsync then deletes.
        var deployedRelativePaths = new List<string>();
        // Set before each RunStepAsync call so the catch block can name the step that threw and
        // compare its position in InstallSteps.
        var currentStep = "starting";

        try
        {
            currentStep = "validate_package";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                inspection = await packageInspector.InspectAsync(
                    request.PackagePath,
                    request.ExpectedFromVersion,
                    cancellationToken);
                if (!inspection.IsValid || inspection.Manifest is null)
                {
                    // All inspection errors are joined with spaces into one message, which becomes
                    // the step result and the report's failure message.
                    throw new InvalidOperationException(string.Join(" ", inspection.Errors));
                }

                foreach (var warning in inspection.Warnings)
                {
                    // Copied warnings later turn a successful run into SuccessWithWarnings.
                    report.Warnings.Add(warning);
                }

                return $"Paczka {inspection.Manifest.FromVersion} → {inspection.Manifest.ToVersion} jest poprawna.";
            }, cancellationToken);

            currentStep = "precheck";
            await RunStepAsync(report, currentStep, progressTracker, () => PrecheckAsync(request, inspection!, cancellationToken), cancellationToken);

            currentStep = "backup_database";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                await BackupDatabaseAsync(request.DatabasePath, databaseBackupPath, cancellationToken);
                // Checking the copy rather than the source proves the backup can be used for a
                // restore before anything is changed.
                await AssertDatabaseIntegrityAsync(databaseBackupPath, cancellationToken);
                return "Utworzono i zweryfikowano kopię bazy SQLite.";
            }, cancellationToken);

            currentStep = "stage_package";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                await ExtractPayloadAsync(request.PackagePath, stagingDirectory, cancellationToken);
                return "Pliki paczki rozpakowano do katalogu tymczasowego.";
            }, cancellationToken);

            if (request.DryRun)
            {
                currentStep = "dry_run_migrations";
                await RunStepAsync(report, currentStep, progressTracker, async () =>
                {
                    // The migrations run against the backup file, so the live database stays
                    // untouched and the backup no longer matches it after a dry run. The following
                    // integrity check shows the migrated schema is consistent.
                    await ApplyMigrationsAsync(request.PackagePath, inspection!.Manifest!, databaseBackupPath, cancellationToken);
                    await AssertDatabaseIntegrityAsync(databaseBackupPath, cancellationToken);
                    return "Migracje poprawnie wykonano na kopii bazy.";
                }, cancellationToken);
                report.Status = UpdateExecutionStatus.DryRunSuccess;
                // A dry run changes nothing installed, so the version after is reported as the
                // starting version.
                report.VersionAfter = request.ExpectedFromVersion;
                return await CompleteAsync(report, progressTracker, true, cancellationToken);
            }

            currentStep = "wait_for_application";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                // The installed files are only touched after the running application has gone,
                // because its open files could not be replaced or backed up consistently.
                await WaitForApplicationExitAsync(request.ApplicationProcessId, cancellationToken);
                return "Proces aplikacji został zamknięty.";
            }, cancellationToken);

            currentStep = "backup_files";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                await CopyApplicationFilesAsync(request.ApplicationDirectory, filesBackupDirectory, cancellationToken);
                return "Utworzono kopię plików aplikacji.";
            }, cancellationToken);

            currentStep = "deploy_files";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                // Files are deployed before the migrations run, so a migration failure leaves new
                // files in place that rollback must undo.
                await DeployPayloadAsync(stagingDirectory, request.ApplicationDirectory, inspection!.Manifest!, deployedRelativePaths, cancellationToken);
                return "Podmieniono pliki aplikacji.";
            }, cancellationToken);

            currentStep = "migrate_database";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                // This time the migrations target the live database path; the backup taken earlier
                // is what rollback restores.
                await ApplyMigrationsAsync(request.PackagePath, inspection!.Manifest!, request.DatabasePath, cancellationToken);
                return "Zastosowano migracje SQLite.";
            }, cancellationToken);

            currentStep = "verify";
            await RunStepAsync(report, currentStep, progressTracker, async () =>
            {
                await AssertDatabaseIntegrityAsync(request.DatabasePath, cancellationToken);
                AssertInstalledVersion(request.ApplicationDirectory, inspection!.Manifest!.ToVersion);
                return "Integralność bazy i wersję aplikacji zweryfikowano.";
            }, cancellationToken);

            // Any warning collected so far, such as those from package inspection, downgrades the
            // success status.
            report.Status = report.Warnings.Count == 0
                ? UpdateExecutionStatus.Success
                : UpdateExecutionStatus.SuccessWithWarnings;
            report.VersionAfter = inspection!.Manifest!.ToVersion;
            return await CompleteAsync(report, progressTracker, true, cancellationToken);
        }
        catch (Exception exception) when (exception is not StackOverflowException and not OutOfMemoryException)
        {
            // Cancellation also lands here as an OperationCanceledException and is reported as a
            // failure of the current step.
            report.FailureStep = currentStep;
            report.FailureMessage = exception.Message;

            // Rollback only runs for an install that got past waiting for the application, which
            // means backup_files, deploy_files, migrate_database or verify. For example, a timeout
            // in wait_for_application has index 4, which is not greater than 4, so nothing is
            // restored because nothing was changed. The database backup file must also exist.
            if (!request.DryRun && request.AutomaticRollback && File.Exists(databaseBackupPath)
                && Array.IndexOf(InstallSteps, currentStep) > Array.IndexOf(InstallSteps, "wait_for_application"))
            {
                try
                {
                    progressTracker.ReportRollback();
                    // CancellationToken.None lets the restore run to the end even when the failure
                    // was caused by cancellation.
                    await RollbackAsync(request, databaseBackupPath, filesBackupDirectory, deployedRelativePaths, CancellationToken.None);
                    report.RollbackExecuted = true;
                    report.Status = UpdateExecutionStatus.FailedRollbackCompleted;
                }
                catch (Exception rollbackException) when (rollbackException is not StackOverflowException and not OutOfMemoryException)
                {
                    // A failed rollback is kept as a warning and the status returns to manual
                    // action, since the installation may now be partly old and partly new.
                    report.Warnings.Add("Rollback nie powiódł się: " + rollbackException.Message);
                    report.Status = UpdateExecutionStatus.FailedManualActionRequired;
                }
            }

            // The final report is written without the caller's token so a cancelled run still
            // records its outcome.
            return await CompleteAsync(report, progressTracker, false, CancellationToken.None);
        }
        finally
        {
            // Staging is removed on every exit path, including success, failure and an early
            // dry-run return.
            TryDeleteDirectory(stagingDirectory);
        }
    }

    /// <summary>
    /// Opening the file with FileShare.None makes a second opener, in this process or another, get
    /// an IOException, which is turned into a readable "already running" error. The lock lasts as
    /// long as the returned stream.
    /// </summary>
    private static FileStream AcquireUpdateLock(string lockPath)
    {
        try
        {
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException("Inna aktualizacja jest już uruchomiona.", exception);
        }
    }

    /// <summary>
    /// Runs synchronously and wraps its message in a completed task so it fits the RunStepAsync
    /// signature. It fails on the first unmet requirement.
    /// </summary>
    private Task<string> PrecheckAsync(
        UpdateExecutionRequest request,
        UpdatePackageInspection inspection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var applicationDirectory = Path.GetFullPath(request.ApplicationDirectory);
        var databasePath = Path.GetFullPath(request.DatabasePath);
        if (!Directory.Exists(applicationDirectory))
        {
            throw new DirectoryNotFoundException("Katalog aplikacji nie istnieje.");
        }

        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("Baza SQLite nie istnieje.", databasePath);
        }

        // Trimming the separator makes a drive root such as "C:\" compare equal to itself written
        // as "C:", so installing directly into a drive root is refused.
        var applicationRoot = Path.GetPathRoot(applicationDirectory);
        if (string.Equals(
                applicationDirectory.TrimEnd(Path.DirectorySeparatorChar),
                applicationRoot?.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Katalog główny dysku nie może być katalogiem aplikacji.");
        }

        // The updates folder must not sit inside the application directory, where backing up and
        // deploying files would otherwise sweep up the run's own backups and staging.
        if (IsPathWithin(appPaths.UpdatesDirectory, applicationDirectory))
        {
            throw new InvalidOperationException("Katalog roboczy aktualizacji nie może znajdować się w katalogu aplikacji.");
        }

        var drive = new DriveInfo(Path.GetPathRoot(applicationDirectory)!);
        // The needed space is three times the package size, plus twice the database size, plus 100
        // MiB. For a 50 MiB package and a 20 MiB database that is 150 + 40 + 100 = 290 MiB. An
        // overflow throws OverflowException, which the outer catch reports as a precheck failure.
        var requiredSpace = checked(inspection.SizeBytes * 3L + new FileInfo(databasePath).Length * 2L + 100L * 1024 * 1024);
        if (drive.AvailableFreeSpace < requiredSpace)
        {
            throw new IOException("Brak miejsca na backup i wdrożenie aktualizacji.");
        }

        return Task.FromResult("Środowisko spełnia wymagania aktualizacji.");
    }

    /// <summary>
    /// Wraps one step: it reports the start, saves state, runs the action, appends an
    /// UpdateStepResult with start and end times and the message, and saves again. A failure is
    /// recorded the same way and then rethrown so ExecuteAsync stops the sequence.
    /// </summary>
    private async Task RunStepAsync(
        UpdateExecutionReport report,
        string step,
        ProgressTracker progressTracker,
        Func<Task<string>> action,
        CancellationToken cancellationToken)
    {
        var started = timeProvider.GetUtcNow();
        progressTracker.ReportStepStarted(step);
        await SaveStateAndReportAsync(report, step, cancellationToken);
        try
        {
            var message = await action();
            report.Steps.Add(new UpdateStepResult(step, started, timeProvider.GetUtcNow(), true, message));
            progressTracker.ReportStepCompleted(step, message);
            await SaveStateAndReportAsync(report, step, cancellationToken);
        }
        catch (Exception exception)
        {
            report.Steps.Add(new UpdateStepResult(step, started, timeProvider.GetUtcNow(), false, exception.Message));
            progressTracker.ReportStepFailed(step, exception.Message);
            // The failure is saved with CancellationToken.None so a cancelled step is still
            // written to the report before the exception propagates.
            await SaveStateAndReportAsync(report, step, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Opens the source read-only so the backup cannot alter the live database. File.Delete clears
    /// a leftover destination, because BackupDatabase overwrites pages into an existing file rather
    /// than replacing it.
    /// </summary>
    private static async Task BackupDatabaseAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        File.Delete(destinationPath);

        await using var source = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        await using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        await source.OpenAsync(cancellationToken);
        await destination.OpenAsync(cancellationToken);
        // Uses the SQLite online backup API, which copies a consistent snapshot including
        // committed changes still held in the write-ahead log.
        source.BackupDatabase(destination);
    }

    private static async Task AssertDatabaseIntegrityAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Kontrola integralności SQLite zwróciła: " + result);
        }
    }

    /// <summary>
    /// Only entries under "payload/" are extracted; directory entries ending in "/" are skipped
    /// because folders are created from file paths.
    /// </summary>
    private static async Task ExtractPayloadAsync(string packagePath, string stagingDirectory, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("payload/", StringComparison.Ordinal) && !entry.FullName.EndsWith('/')))
        {
            // Stripping the prefix turns "payload/bin/app.dll" into "bin/app.dll". ResolveSafePath
            // then rejects a name such as "payload/../x" that would land outside staging.
            var relativePath = entry.FullName["payload/".Length..];
            var destination = ResolveSafePath(stagingDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var source = entry.Open();
            // FileMode.CreateNew makes a duplicate entry name in the archive fail instead of
            // silently overwriting the first copy.
            await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await source.CopyToAsync(target, cancellationToken);
        }
    }

    /// <summary>
    /// Copies the whole application tree except the updater folder into a backup folder that is new
    /// for this run. CreateNew therefore never meets an existing file, and the backup never
    /// overwrites a file it already holds.
    /// </summary>
    private static async Task CopyApplicationFilesAsync(
        string sourceDirectory,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationDirectory);
        // Directories that are reparse points, such as symbolic links or junctions, are not
        // descended into, so the backup stays within the real application tree.
        foreach (var file in EnumerateFilesWithoutReparsePoints(sourceDirectory))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, file);
            // Updater nigdy nie jest zamykany ani podmieniany podczas własnej aktualizacji.
            if (relativePath.StartsWith("updater" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var destination = ResolveSafePath(destinationDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await CopyFileAsync(file, destination, overwrite: false, cancellationToken);
        }
    }

    /// <summary>
    /// Every staged file is written next to its target with a ".update-new" suffix and then renamed
    /// over it. A target is therefore never left half written: it holds either the old or the full
    /// new content.
    /// </summary>
    private static async Task DeployPayloadAsync(
        string stagingDirectory,
        string applicationDirectory,
        UpdateManifest manifest,
        List<string> deployed,
        CancellationToken cancellationToken)
    {
        foreach (var source in Directory.EnumerateFiles(stagingDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(stagingDirectory, source);
            // Unlike the backup step, which silently skips the updater folder, a package entry
            // aimed at it aborts deployment. Files deployed before that point are already in the
            // deployed list.
            if (relative.StartsWith("updater" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Paczka nie może podmieniać aktywnego updatera.");
            }

            var destination = ResolveSafePath(applicationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = destination + ".update-new";
            await CopyFileAsync(source, temporary, overwrite: true, cancellationToken);
            File.Move(temporary, destination, overwrite: true);
            // The path is recorded only after the rename succeeds, so rollback deletes nothing
            // that was not actually replaced.
            deployed.Add(relative);
        }

        // Deleted paths may name files or whole folders, and paths that are already absent are
        // ignored. These removals are not tracked in the deployed list; rollback recovers them by
        // copying back the full file backup.
        foreach (var relativeToDelete in manifest.DeletedFiles)
        {
            var target = ResolveSafePath(applicationDirectory, relativeToDelete);
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            else if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }
        }
    }

    /// <summary>
    /// Runs every listed migration that the history table has not recorded, all inside one
    /// transaction. If any script fails, the transaction is disposed without a commit and the
    /// database is left as it was.
    /// </summary>
    private static async Task ApplyMigrationsAsync(
        string packagePath,
        UpdateManifest manifest,
        string databasePath,
        CancellationToken cancellationToken)
    {
        // With no migrations the database is not even opened, so no history table is created.
        if (manifest.Migrations.Count == 0)
        {
            return;
        }
        using var archive = ZipFile.OpenRead(packagePath);
        await using var connection = new SqliteConnection("Data Source=" + databasePath);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        await using (var history = connection.CreateCommand())
        {
            history.Transaction = transaction;
            // The history table is created inside the same transaction, so it only persists if the
            // migrations commit.
            history.CommandText = """
                CREATE TABLE IF NOT EXISTS hf_desktop_schema_history (
                    migration_id TEXT PRIMARY KEY,
                    app_version TEXT NOT NULL,
                    applied_at TEXT NOT NULL
                );
                """;
            await history.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var migrationPath in manifest.Migrations)
        {
            await using var alreadyApplied = connection.CreateCommand();
            alreadyApplied.Transaction = transaction;
            // The migration's path inside the archive serves as its id. A script already recorded,
            // for example from an earlier package, is skipped, so rerunning the same package
            // applies nothing twice.
            alreadyApplied.CommandText = "SELECT COUNT(*) FROM hf_desktop_schema_history WHERE migration_id = $id;";
            alreadyApplied.Parameters.AddWithValue("$id", migrationPath);
            var exists = Convert.ToInt64(await alreadyApplied.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) > 0;
            if (exists)
            {
                continue;
            }

            var entry = archive.GetEntry(migrationPath) ?? throw new InvalidDataException("Brak migracji " + migrationPath + ".");
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes of uncompressed script, checked
            // before the text is read into memory.
            if (entry.Length > 10 * 1024 * 1024)
            {
                throw new InvalidDataException("Migracja " + migrationPath + " jest zbyt duża.");
            }
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            var sql = await reader.ReadToEndAsync(cancellationToken);
            await using (var migration = connection.CreateCommand())
            {
                migration.Transaction = transaction;
                // The whole script is sent as one command, so a migration file may contain several
                // statements.
                migration.CommandText = sql;
                await migration.ExecuteNonQueryAsync(cancellationToken);
            }

            await using var record = connection.CreateCommand();
            record.Transaction = transaction;
            record.CommandText = """
                INSERT INTO hf_desktop_schema_history (migration_id, app_version, applied_at)
                VALUES ($id, $version, $at);
                """;
            record.Parameters.AddWithValue("$id", migrationPath);
            record.Parameters.AddWithValue("$version", manifest.ToVersion);
            // The application time uses the round-trip "O" format, which keeps the offset and
            // sorts as text.
            record.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await record.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// A non-positive process id means there is no running application to wait for.
    /// </summary>
    private static async Task WaitForApplicationExitAsync(int processId, CancellationToken cancellationToken)
    {
        if (processId <= 0)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            // Waiting is capped at two minutes. A TimeoutException then fails
            // wait_for_application, which does not trigger a rollback because no files have been
            // touched yet.
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromMinutes(2), cancellationToken);
        }
        catch (ArgumentException)
        {
            // Proces już nie istnieje.
        }
    }

    /// <summary>
    /// Reads the VERSION file at the application root, trims whitespace and compares it
    /// case-insensitively with the manifest's target version. A missing file counts as a mismatch.
    /// </summary>
    private static void AssertInstalledVersion(string applicationDirectory, string expectedVersion)
    {
        var versionPath = ResolveSafePath(applicationDirectory, "VERSION");
        if (!File.Exists(versionPath) || !string.Equals(File.ReadAllText(versionPath).Trim(), expectedVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Plik VERSION nie potwierdza wersji docelowej.");
        }
    }

    /// <summary>
    /// Restores in this order: it removes the files that were deployed, copies the backed-up
    /// application files over the directory, then replaces the database with its backup and checks
    /// the result. Files created by the update that did not exist before stay deleted, because the
    /// backup holds no copy of them.
    /// </summary>
    private static async Task RollbackAsync(
        UpdateExecutionRequest request,
        string databaseBackupPath,
        string filesBackupDirectory,
        IEnumerable<string> deployedRelativePaths,
        CancellationToken cancellationToken)
    {
        foreach (var relativePath in deployedRelativePaths)
        {
            var path = ResolveSafePath(request.ApplicationDirectory, relativePath);
            // File.Delete does nothing when the file is already absent, so a file removed later by
            // the manifest's deleted list does not stop the rollback.
            File.Delete(path);
        }

        if (Directory.Exists(filesBackupDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(filesBackupDirectory, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(filesBackupDirectory, file);
                var destination = ResolveSafePath(request.ApplicationDirectory, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await CopyFileAsync(file, destination, overwrite: true, cancellationToken);
            }
        }

        // Clearing the connection pools releases pooled handles from the migration step that could
        // keep the database file open while it is replaced.
        SqliteConnection.ClearAllPools();
        // Baza programu pracuje w trybie WAL: stary -wal nałożyłby zmiany migracji na przywróconą kopię.
        File.Delete(request.DatabasePath + "-wal");
        File.Delete(request.DatabasePath + "-shm");
        // The copy only happens after the WAL and shared-memory files are gone, so SQLite opens
        // the restored file on its own. The integrity check that follows confirms the restore.
        await CopyFileAsync(databaseBackupPath, request.DatabasePath, overwrite: true, cancellationToken);
        await AssertDatabaseIntegrityAsync(request.DatabasePath, cancellationToken);
    }

    /// <summary>
    /// Called on both success and failure. On failure the tracker shows the failure message as the
    /// final status, and the saved state uses the step name "completed".
    /// </summary>
    private async Task<UpdateExecutionReport> CompleteAsync(
        UpdateExecutionReport report,
        ProgressTracker progressTracker,
        bool succeeded,
        CancellationToken cancellationToken)
    {
        report.FinishedAt = timeProvider.GetUtcNow();
        progressTracker.ReportFinished(succeeded, report.FailureMessage);
        await SaveStateAndReportAsync(report, "completed", cancellationToken);
        return report;
    }

    /// <summary>
    /// Writes two files each time: the full report for this run, and current-update.json, a small
    /// snapshot holding the step now running together with the run id, status and a fresh
    /// timestamp.
    /// </summary>
    private async Task SaveStateAndReportAsync(UpdateExecutionReport report, string step, CancellationToken cancellationToken)
    {
        var reportsDirectory = Path.Combine(appPaths.UpdatesDirectory, "reports");
        Directory.CreateDirectory(reportsDirectory);
        await WriteJsonAtomicallyAsync(
            Path.Combine(reportsDirectory, "update-report-" + report.RunId + ".json"),
            report,
            cancellationToken);
        await WriteJsonAtomicallyAsync(
            Path.Combine(appPaths.UpdatesDirectory, "current-update.json"),
            new
            {
                report.RunId,
                step,
                report.Status,
                report.StartedAt,
                UpdatedAt = timeProvider.GetUtcNow(),
                report.BackupDirectory,
                report.PackagePath
            },
            cancellationToken);
    }

    /// <summary>
    /// The JSON is written to a uniquely named temporary file and then renamed over the target.
    /// Anyone reading the report therefore sees either the previous version or the complete new
    /// one, never a partly written file.
    /// </summary>
    private static async Task WriteJsonAtomicallyAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
        {
            await JsonSerializer.SerializeAsync(stream, value, ReportJsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// With overwrite, FileMode.Create truncates an existing destination. Without it,
    /// FileMode.CreateNew throws if the destination exists.
    /// </summary>
    private static async Task CopyFileAsync(string source, string destination, bool overwrite, CancellationToken cancellationToken)
    {
        var mode = overwrite ? FileMode.Create : FileMode.CreateNew;
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        await using var output = new FileStream(destination, mode, FileAccess.Write, FileShare.None, 81920, true);
        await input.CopyToAsync(output, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Walks the tree depth first with an explicit stack, yielding each directory's files before
    /// visiting its subdirectories. Files are produced lazily as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesWithoutReparsePoints(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                yield return file;
            }

            foreach (var subdirectory in Directory.EnumerateDirectories(directory))
            {
                var attributes = File.GetAttributes(subdirectory);
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                {
                    pending.Push(subdirectory);
                }
            }
        }
    }

    /// <summary>
    /// Resolves a relative path under a root and throws if the result escapes it. The root gets a
    /// trailing separator so a sibling such as "app2" does not pass a prefix check against "app".
    /// Forward slashes from zip names are converted first, and the match ignores case.
    /// </summary>
    private static string ResolveSafePath(string root, string relativePath)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ścieżka wychodzi poza dozwolony katalog: " + relativePath);
        }

        return combined;
    }

    /// <summary>
    /// True when path equals root or lies beneath it. Both paths get a trailing separator so equal
    /// paths match and sibling prefixes do not.
    /// </summary>
    private static bool IsPathWithin(string path, string root)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so a locked staging file cannot turn a finished
    /// update into a failure.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // Katalog roboczy można usunąć później bez wpływu na ukończoną aktualizację.
        }
        catch (UnauthorizedAccessException)
        {
            // Katalog roboczy można usunąć później bez wpływu na ukończoną aktualizację.
        }
    }

    /// <summary>
    /// Turns step names into numbered progress reports for an optional IProgress sink. Step numbers
    /// are 1-based positions in the planned list.
    /// </summary>
    private sealed class ProgressTracker
    {
        private readonly IProgress<UpdateProgress>? progress;
        private readonly IReadOnlyList<string> plannedSteps;
        /// <summary>
        /// Highest 1-based step number completed so far; it never decreases and is also the
        /// position shown during rollback and after a failure.
        /// </summary>
        private int _completedSteps;

        public ProgressTracker(
            IProgress<UpdateProgress>? progress,
            IReadOnlyList<string> plannedSteps)
        {
            this.progress = progress;
            this.plannedSteps = plannedSteps;
        }

        public void ReportStarting()
        {
            Report("starting", "Rozpoczynanie aktualizacji...", 0, isIndeterminate: true);
        }

        public void ReportStepStarted(string step)
        {
            // For the third install step this shows "Krok 3/9" and reports a current position of
            // 2, since the step has only just begun.
            var stepNumber = IndexOf(step);
            Report(
                step,
                $"Krok {stepNumber}/{plannedSteps.Count}: {UpdateProgress.GetDisplayName(step)}...",
                Math.Max(0, stepNumber - 1));
        }

        public void ReportStepCompleted(string step, string message)
        {
            // Math.Max keeps the counter from moving backwards if steps are reported out of order.
            _completedSteps = Math.Max(_completedSteps, IndexOf(step));
            Report(step, message, _completedSteps);
        }

        public void ReportStepFailed(string step, string message)
        {
            // A failed step reports the same position as when it started, so the bar does not
            // advance.
            Report(step, message, Math.Max(0, IndexOf(step) - 1), isFailed: true);
        }

        public void ReportRollback()
        {
            // "rollback" is not a planned step, so the bar stays at the completed count and is
            // marked indeterminate.
            Report("rollback", "Przywracanie poprzedniej wersji...", _completedSteps, isIndeterminate: true);
        }

        public void ReportFinished(bool succeeded, string? failureMessage)
        {
            var statusText = succeeded
                ? "Aktualizacja zakończona."
                : failureMessage ?? "Aktualizacja nie powiodła się.";
            Report(
                "completed",
                statusText,
                succeeded ? plannedSteps.Count : _completedSteps,
                isFinished: true,
                isFailed: !succeeded);
        }

        /// <summary>
        /// Returns the 1-based position of a planned step. An unplanned name such as "rollback" is
        /// placed just after the last completed step, and is never below 1.
        /// </summary>
        private int IndexOf(string step)
        {
            var index = -1;
            for (var i = 0; i < plannedSteps.Count; i++)
            {
                if (string.Equals(plannedSteps[i], step, StringComparison.Ordinal))
                {
                    index = i;
                    break;
                }
            }

            return index < 0 ? Math.Max(1, _completedSteps + 1) : index + 1;
        }

        private void Report(
            string step,
            string statusText,
            int currentStep,
            bool isIndeterminate = false,
            bool isFinished = false,
            bool isFailed = false)
        {
            // With no progress sink supplied, reporting does nothing.
            progress?.Report(new UpdateProgress(
                step,
                UpdateProgress.GetDisplayName(step),
                statusText,
                currentStep,
                plannedSteps.Count,
                isIndeterminate,
                isFinished,
                isFailed));
        }
    }
}
