/*
 * These tests drive the update pipeline end to end against a stub HTTP feed and a real updater
 * process. The steps are: find an offer in the feed, download it, inspect it, execute a dry run,
 * then launch the updater. Each run's outcome is read back through the history service. The static
 * Files map and the UpdatePackages helpers supply every package, and the temporary install folder
 * and database are checked directly after each step. Because the updater runs in its own process,
 * the tests poll history instead of awaiting it. Query opens the SQLite file without pooling, so
 * no connection stays behind.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorlaVia.Application.Updates;
using NorlaVia.Stubs;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Updates;

/// <summary>Zadanie aktualizacji jak w UpdatePanelViewModel: feed (zaślepka) → pobranie → sprawdzenie → dry-run → updater → historia;
/// updater najpierw cofa przerwaną aktualizację.</summary>
public sealed class UpdateFlowTests
{
    /// <summary>
    /// Package content for version 1.1.0. The migration creates update_probe and inserts id 7, so
    /// later queries can tell whether the migration ran or was undone.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["payload/VERSION"] = "1.1.0",
        ["payload/app.txt"] = "wersja 1.1.0",
        ["migrations/001_probe.sql"] = "CREATE TABLE update_probe (id INTEGER PRIMARY KEY); INSERT INTO update_probe VALUES (7);",
    };

    [Fact]
    public async Task Feed_offer_is_downloaded_checked_dry_run_and_applied_by_the_updater_and_listed_in_history()
    {
        // Separate directory for the stub's files, so the feed data and the app's own data
        // directory stay apart.
        var feedData = TestApp.NewDataDirectory();
        await using var stubs = await StartFeedAsync(feedData, Files);
        var install = UpdatePackages.InstallFolder();
        // The feed URL is the stub's base address plus "updates". The stub serves the feed from
        // the updates/development folder written by StartFeedAsync.
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings(new Uri(stubs.HttpBaseAddress, "updates").ToString()));
        // Must run before the updater is launched, because the updater builds its configuration
        // from appsettings.json in the install folder.
        await WriteAppSettingsAsync(install, app);

        // The feed lists 0.9.0→1.0.0 and 1.0.0→1.1.0. Asking from "1.0.0" must pick the second
        // entry.
        var offer = await app.Get<IUpdateFeedClient>().FindNextPackageAsync("1.0.0");
        Assert.Equal("1.0.0 → 1.1.0", $"{offer!.Package.FromVersion} → {offer.Package.ToVersion}");
        var package = await app.Get<IUpdatePackageDownloader>().DownloadAsync(offer);
        // The inspection is checked against installed version "1.0.0", which matches the package's
        // from_version.
        var inspection = await app.Get<IUpdatePackageInspector>().InspectAsync(package, "1.0.0");
        Assert.True(inspection.IsValid, string.Join(" ", inspection.Errors));

        // The two zeros are a process id of 0, which per the updater means no program to wait for.
        // The same request is reused below with DryRun switched off.
        var request = new UpdateExecutionRequest(package, install, app.DatabasePath, "1.0.0", 0, DryRun: true, AutomaticRollback: true);
        var dryRun = await app.Get<IUpdateExecutor>().ExecuteAsync(request);
        Assert.Equal(UpdateExecutionStatus.DryRunSuccess, dryRun.Status);
        // A dry run must leave the install untouched. No update_probe table exists yet, and
        // app.txt still holds the 1.0.0 text.
        Assert.Equal("0", Query(app.DatabasePath, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'update_probe'"));
        Assert.Equal("wersja 1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "app.txt")));

        // Proces "programu", na którego zamknięcie updater czeka.
        using var desktop = Process.Start("sleep", "1");
        // The updater runs out of process and first waits for the process with this id to exit.
        // Here that is a one-second sleep.
        await app.Get<IUpdateLauncher>().LaunchAsync(request with { DryRun = false, ApplicationProcessId = desktop.Id });
        // Two runs are expected in history: the earlier dry run and this real run.
        var history = await WaitForHistoryAsync(app.Get<IUpdateHistoryService>(), runs: 2);

        // History is newest first. The real run (Success) comes before the dry run (DryRunSuccess)
        // that preceded it.
        Assert.Equal([UpdateExecutionStatus.Success, UpdateExecutionStatus.DryRunSuccess], history.Select(report => report.Status));
        Assert.Equal("1.1.0", history[0].VersionAfter);
        Assert.Equal("wersja 1.1.0", await File.ReadAllTextAsync(Path.Combine(install, "app.txt")));
        Assert.Equal("1.1.0", await File.ReadAllTextAsync(Path.Combine(install, "VERSION")));
        // One string checks three things: the migration's row 7 exists, hf_desktop_schema_history
        // recorded the migration file, and the app version it was applied under is 1.1.0.
        Assert.Equal("7|migrations/001_probe.sql|1.1.0", Query(app.DatabasePath,
            "SELECT (SELECT id FROM update_probe) || '|' || migration_id || '|' || app_version FROM hf_desktop_schema_history"));
    }

    [Fact]
    public async Task Download_that_does_not_match_the_feed_checksum_is_refused_and_removed()
    {
        var feedData = TestApp.NewDataDirectory();
        // The override replaces the real hash in the feed entry with a 64-character value the
        // package bytes are not expected to hash to. This forces a checksum mismatch on download.
        await using var stubs = await StartFeedAsync(feedData, Files, sha256: new string('0', 64));
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings(new Uri(stubs.HttpBaseAddress, "updates").ToString()), bootstrap: false);

        var offer = await app.Get<IUpdateFeedClient>().FindNextPackageAsync("1.0.0");
        // The mismatch must surface as InvalidDataException, and its message must name SHA-256.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => app.Get<IUpdatePackageDownloader>().DownloadAsync(offer!));

        Assert.Contains("SHA-256", error.Message);
        // The rejected file must not stay behind in updates/downloads under the app's data
        // directory.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(app.DataDirectory, "updates", "downloads")));
        // No feed entry starts at 1.1.0, so after the refused download there is still nothing
        // offered from that version.
        Assert.Null(await app.Get<IUpdateFeedClient>().FindNextPackageAsync("1.1.0"));
    }

    [Fact]
    public async Task Updater_rolls_back_an_interrupted_update_before_it_executes_a_new_request()
    {
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings());
        var install = UpdatePackages.InstallFolder();
        await WriteAppSettingsAsync(install, app);
        // The package is built locally instead of fetched, since this test exercises only recovery
        // and execution.
        var package = UpdatePackages.Build(Path.Combine(app.DataDirectory, "paczka.zip"), Files, migrations: ["migrations/001_probe.sql"]);
        var request = new UpdateExecutionRequest(package, install, app.DatabasePath, "1.0.0", 0, DryRun: false, AutomaticRollback: true);
        // Przebieg przerwany po migracji bazy: pliki i baza już w 1.1.0, current-update.json (jak po zabiciu procesu) na kroku migrate_database.
        var interrupted = await app.Get<IUpdateExecutor>().ExecuteAsync(request);
        // Przebieg przerwany, zanim program się zamknął (krok wait_for_application): kopia nie może nadpisać jego bazy.
        await File.WriteAllTextAsync(Path.Combine(app.DataDirectory, "updates", "current-update.json"),
            JsonSerializer.Serialize(new { run_id = interrupted.RunId, step = "wait_for_application" }));
        // With the marker at wait_for_application, recovery reports false and leaves the migrated
        // database alone. Row 7 is still there.
        Assert.False(await app.Get<IUpdateRecoveryService>().RecoverInterruptedUpdateAsync());
        Assert.Equal("7", Query(app.DatabasePath, "SELECT id FROM update_probe"));
        // The marker is set back to migrate_database, so the updater's startup recovery treats the
        // earlier run as interrupted mid-migration and rolls it back.
        await File.WriteAllTextAsync(Path.Combine(app.DataDirectory, "updates", "current-update.json"),
            JsonSerializer.Serialize(new { run_id = interrupted.RunId, step = "migrate_database" }));
        SqliteConnection.ClearAllPools(); // połączenia przerwanego przebiegu kończą się z nim

        // Only a dry run is requested. Any change to the files or database can therefore come only
        // from the recovery the updater performs first.
        await app.Get<IUpdateLauncher>().LaunchAsync(request with { DryRun = true });
        var history = await WaitForHistoryAsync(app.Get<IUpdateHistoryService>(), runs: 2);

        // Newest first: the dry run, then the interrupted run, which recovery closed as
        // FailedRollbackCompleted.
        Assert.Equal([UpdateExecutionStatus.DryRunSuccess, UpdateExecutionStatus.FailedRollbackCompleted], history.Select(report => report.Status));
        // The rollback finished before the new request started, which shows that recovery precedes
        // execution.
        Assert.True(history[1].FinishedAt < history[0].StartedAt);
        Assert.Equal("wersja 1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "app.txt")));
        Assert.Equal("1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "VERSION")));
        // Both the probe table and the migration history table are gone, so the rollback undid the
        // migration completely.
        Assert.Equal("0", Query(app.DatabasePath, "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('update_probe', 'hf_desktop_schema_history')"));
    }

    /// <summary>Ustawienia zainstalowanego programu, które czyta updater: katalog danych testu i Updates:*.</summary>
    private static Task WriteAppSettingsAsync(string install, TestApp app) =>
        File.WriteAllTextAsync(Path.Combine(install, "appsettings.json"), JsonSerializer.Serialize(new
        {
            Branoto = new { DataDirectory = app.DataDirectory },
            Updates = UpdatePackages.Settings().Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key["Updates:".Length..], pair => pair.Value),
        }));

    /// <summary>Zaślepka feedu na katalogu: updates/development/feed.json i paczka 1.0.0 → 1.1.0.</summary>
    private static async Task<StubHost> StartFeedAsync(string feedData, Dictionary<string, string> files, string? sha256 = null)
    {
        // The channel folder is named "development" to match Updates:ReleaseChannel in
        // UpdatePackages.Settings.
        var channel = Directory.CreateDirectory(Path.Combine(feedData, "updates", "development")).FullName;
        // The file name must match the "file" field of the second feed entry.
        var package = UpdatePackages.Build(Path.Combine(channel, "pkg-1.0.0-1.1.0.zip"), files, migrations: ["migrations/001_probe.sql"]);
        var bytes = await File.ReadAllBytesAsync(package);
        // The first entry (0.9.0→1.0.0) has a placeholder hash and size 1. It only gives the feed
        // a non-matching package to skip. The second entry's hash is the lowercase hex SHA-256 of
        // the built zip unless the sha256 argument overrides it.
        await File.WriteAllTextAsync(Path.Combine(channel, "feed.json"), JsonSerializer.Serialize(new
        {
            channel = "development",
            latest_version = "1.1.0",
            packages = new[]
            {
                new { from_version = "0.9.0", to_version = "1.0.0", file = "pkg-0.9.0-1.0.0.zip", sha256 = new string('a', 64), size_bytes = 1L },
                new { from_version = "1.0.0", to_version = "1.1.0", file = "pkg-1.0.0-1.1.0.zip", sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(bytes)), size_bytes = (long)bytes.Length },
            },
        }));
        // The stub's DataDirectory is feedData, so it serves the folder written above. A separate
        // fresh directory is passed as well.
        return await StubHost.StartAsync(new StubOptions(0, TestApp.StubUser, TestApp.StubPassword, TestApp.NewDataDirectory(), DataDirectory: feedData), TextWriter.Null);
    }

    /// <summary>
    /// Returns only when exactly `runs` reports exist and every one has FinishedAt set. Fewer
    /// reports, or a run still in progress, means another poll.
    /// </summary>
    private static async Task<IReadOnlyList<UpdateExecutionReport>> WaitForHistoryAsync(IUpdateHistoryService history, int runs)
    {
        // 300 attempts with a 200 ms delay each give the 60 seconds named in the timeout message.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var reports = await history.GetHistoryAsync();
            if (reports.Count == runs && reports.All(report => report.FinishedAt is not null))
            {
                return reports;
            }

            await Task.Delay(200);
        }

        throw new TimeoutException("Updater nie zakończył aktualizacji w 60 s.");
    }

    internal static string Query(string database, string sql)
    {
        // Pooling is off, so the file is released on dispose and no pooled handle lingers while
        // the updater replaces or rolls back the database.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The scalar is formatted with the invariant culture. A NULL or missing result becomes an
        // empty string.
        return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
