/*
 * These tests cover installing from a local package file without any feed. A theory builds
 * tampered or mismatched packages and expects the inspector to return one exact error each. Other
 * tests run the executor directly and check that a failed or cancelled install leaves the 1.0.0
 * files and the database as they were, with history recording the outcome. CancelAtStep turns the
 * executor's progress reports into cancellation at a chosen step.
 */
using NorlaVia.Application.Updates;
using NorlaVia.Tests.Support;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace NorlaVia.Tests.Updates;

/// <summary>Instalacja z lokalnego pliku paczki: odmowy sprawdzenia paczki i rollback wykonawcy.</summary>
public sealed class UpdatePackageTests
{
    /// <summary>
    /// Unlike the flow tests' set, this adds nowy.txt, a file that 1.0.0 lacks. A rollback must
    /// remove it, and the migration here inserts no row.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["payload/VERSION"] = "1.1.0",
        ["payload/app.txt"] = "wersja 1.1.0",
        ["payload/nowy.txt"] = "plik nowej wersji",
        ["migrations/001_probe.sql"] = "CREATE TABLE update_probe (id INTEGER PRIMARY KEY);",
    };

    /// <summary>
    /// The four cases: app.txt content swapped after its checksum was taken; a signature from a
    /// freshly generated key that the configured public key does not match; installed version 0.9.0
    /// against a package for 1.0.0; and an entry added after signing whose path climbs out of the
    /// package.
    /// </summary>
    [Theory]
    [InlineData("checksum", "1.0.0", "Suma SHA-256 nie zgadza się dla pliku: payload/app.txt")]
    [InlineData("signature", "1.0.0", "Podpis Ed25519 paczki jest nieprawidłowy.")]
    [InlineData("none", "0.9.0", "Paczka jest przeznaczona dla wersji 1.0.0, a zainstalowana wersja to 0.9.0.")]
    [InlineData("path", "1.0.0", "Niebezpieczna ścieżka w archiwum: ../poza-paczka.txt")]
    public async Task Inspector_refuses_a_tampered_or_foreign_package(string tampering, string installedVersion, string error)
    {
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings(), bootstrap: false);
        // The signature case signs with a new random key. The checksum and path cases change the
        // archive through afterSigning, so the manifest and checksums no longer describe its
        // contents.
        var package = UpdatePackages.Build(
            Path.Combine(app.DataDirectory, "paczka.zip"),
            Files,
            migrations: ["migrations/001_probe.sql"],
            signWith: tampering == "signature" ? new Ed25519PrivateKeyParameters(new SecureRandom()) : null,
            afterSigning: tampering switch
            {
                "checksum" => new Dictionary<string, string> { ["payload/app.txt"] = "podmieniona treść" },
                "path" => new Dictionary<string, string> { ["../poza-paczka.txt"] = "x" },
                _ => null,
            });

        var inspection = await app.Get<IUpdatePackageInspector>().InspectAsync(package, installedVersion);

        Assert.False(inspection.IsValid);
        // Each case must yield exactly one message. An extra error, or a different wording, fails
        // the test.
        Assert.Equal([error], inspection.Errors);
    }

    [Fact]
    public async Task Failed_install_rolls_back_files_and_database()
    {
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings());
        var install = UpdatePackages.InstallFolder();
        // Migracja przechodzi, ale paczka usuwa VERSION, więc weryfikacja po instalacji zawodzi.
        var package = UpdatePackages.Build(Path.Combine(app.DataDirectory, "paczka.zip"), Files,
            migrations: ["migrations/001_probe.sql"], deletedFiles: ["VERSION"]);

        var report = await app.Get<IUpdateExecutor>().ExecuteAsync(
            new UpdateExecutionRequest(package, install, app.DatabasePath, "1.0.0", 0, DryRun: false, AutomaticRollback: true));

        Assert.Equal(UpdateExecutionStatus.FailedRollbackCompleted, report.Status);
        // The failure is attributed to the "verify" step.
        Assert.Equal("verify", report.FailureStep);
        Assert.True(report.RollbackExecuted);
        Assert.Equal("1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "VERSION")));
        Assert.Equal("wersja 1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "app.txt")));
        // The new file that the package added must be removed, not just the overwritten ones
        // restored.
        Assert.False(File.Exists(Path.Combine(install, "nowy.txt")));
        Assert.Equal("0", UpdateFlowTests.Query(app.DatabasePath, "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('update_probe', 'hf_desktop_schema_history')"));
        // A direct executor run still writes exactly one history report.
        var history = Assert.Single(await app.Get<IUpdateHistoryService>().GetHistoryAsync());
        Assert.Equal(UpdateExecutionStatus.FailedRollbackCompleted, history.Status);
    }

    /// <summary>
    /// Cancelling during migrate_database rolls back automatically. Cancelling at
    /// wait_for_application ends as FailedManualActionRequired. In both cases the old files and
    /// user data must remain.
    /// </summary>
    [Theory]
    [InlineData("migrate_database", UpdateExecutionStatus.FailedRollbackCompleted)]
    [InlineData("wait_for_application", UpdateExecutionStatus.FailedManualActionRequired)]
    public async Task Install_cancelled_at_a_step_keeps_the_old_files_and_database(string step, UpdateExecutionStatus status)
    {
        await using var app = await TestApp.CreateAsync(UpdatePackages.Settings());
        var install = UpdatePackages.InstallFolder();
        var package = UpdatePackages.Build(Path.Combine(app.DataDirectory, "paczka.zip"), Files, migrations: ["migrations/001_probe.sql"]);
        // The same source is handed to CancelAtStep and its token to the executor, so a progress
        // report can cancel the run that emitted it.
        using var cancellation = new CancellationTokenSource();

        var report = await app.Get<IUpdateExecutor>().ExecuteAsync(
            new UpdateExecutionRequest(package, install, app.DatabasePath, "1.0.0", 0, DryRun: false, AutomaticRollback: true),
            new CancelAtStep(step, cancellation), cancellation.Token);

        Assert.Equal(status, report.Status);
        Assert.Equal(step, report.FailureStep);
        Assert.Equal("wersja 1.0.0", await File.ReadAllTextAsync(Path.Combine(install, "app.txt")));
        // The users table still holding one row shows the database was not replaced or emptied.
        Assert.Equal("1", UpdateFlowTests.Query(app.DatabasePath, "SELECT COUNT(*) FROM users"));
    }

    /// <summary>Anuluje aktualizację, gdy wykonawca zgłosi podany krok (jak przycisk Anuluj w trakcie instalacji).</summary>
    private sealed class CancelAtStep(string step, CancellationTokenSource cancellation) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Reports for other steps are ignored. Reaching the named step cancels the shared source,
        /// and the executor reacts through its token.
        /// </summary>
        public void Report(UpdateProgress value)
        {
            if (value.Step == step) cancellation.Cancel();
        }
    }
}
