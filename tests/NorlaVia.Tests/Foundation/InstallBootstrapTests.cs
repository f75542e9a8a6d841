/*
 * Starts the installer console as a separate dotnet process with arguments and checks its exit
 * code, output and the SQLite database or files it writes. The tests cover a fresh database with
 * an owner administrator, refusing a second administrator or a short password, and resetting or
 * adding administrators with --ensure-admin. They also cover recording license acceptance and
 * mailing a registration notice to the SMTP stub. Each run gets a fresh working directory, and the
 * database is read back with plain SQL.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using NorlaVia.Infrastructure.Security;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Foundation;

/// <summary>Tryby konsoli instalatora, uruchamianej jak przez instalator: osobny proces z argumentami.</summary>
public sealed class InstallBootstrapTests
{
    /// <summary>
    /// Regulamin files placed beside the test binaries, passed as --eula-directory so acceptance
    /// records the bundled version.
    /// </summary>
    private static readonly string RegulaminDirectory = Path.Combine(AppContext.BaseDirectory, "regulamin");

    [Fact]
    public async Task Fresh_bootstrap_creates_the_database_with_the_owner_administrator()
    {
        var dir = TestApp.NewDataDirectory();
        var db = Path.Combine(dir, "database", "branoto.sqlite");

        // The email comes in mixed case and the currency in lower case; the stored row shows the
        // email lowered and the currency raised.
        var run = await RunAsync(null, "--database", db, "--email", "Jan@Example.PL", "--password", "Haslo1234", "--organization", "Dom", "--currency", "eur");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Fresh database ready: user=jan@example.pl", run.Output);
        Assert.Equal("jan@example.pl|ADMINISTRATOR|ACTIVE|Dom|EUR|OWNER", Query(db,
            "SELECT u.username || '|' || u.role || '|' || u.status || '|' || a.name || '|' || a.base_currency || '|' || m.organization_role FROM users u JOIN account_users m ON m.user_id = u.id JOIN accounts a ON a.id = m.account_id"));
        Assert.True(BCrypt.Net.BCrypt.Verify("Haslo1234", Query(db, "SELECT password_hash FROM users")));
        // The PREMIUM plan is expected to come with 8 modules already in the new database.
        Assert.Equal("8", Query(db, "SELECT COUNT(*) FROM plan_modules WHERE plan_code = 'PREMIUM'"));
    }

    [Fact]
    public async Task Bootstrap_refuses_a_second_administrator_and_bad_input()
    {
        var db = Path.Combine(TestApp.NewDataDirectory(), "branoto.sqlite");
        Assert.Equal(0, (await RunAsync(null, "--database", db, "--email", "a@example.pl", "--password", "Haslo1234")).ExitCode);

        // Rerunning with the same administrator succeeds, another email without --ensure-admin
        // exits with 1 and names that flag, and the short password is tried against a separate
        // database path.
        var again = await RunAsync(null, "--database", db, "--email", "a@example.pl", "--password", "Haslo1234");
        var other = await RunAsync(null, "--database", db, "--email", "b@example.pl", "--password", "Haslo1234");
        var shortPassword = await RunAsync(null, "--database", db + "2", "--email", "c@example.pl", "--password", "krotkie");

        Assert.Equal(0, again.ExitCode);
        Assert.Contains("Bootstrap complete", again.Output);
        Assert.Equal(1, other.ExitCode);
        Assert.Contains("--ensure-admin", other.Error);
        Assert.Equal(1, shortPassword.ExitCode);
        Assert.Equal("1", Query(db, "SELECT COUNT(*) FROM users"));
    }

    [Fact]
    public async Task Ensure_admin_resets_a_locked_administrator_and_adds_a_new_one()
    {
        var db = Path.Combine(TestApp.NewDataDirectory(), "branoto.sqlite");
        await RunAsync(null, "--database", db, "--email", "a@example.pl", "--password", "Haslo1234");
        // Disables and locks the only user so the reset has state to clear; the UPDATE yields no
        // value, so Query returns an empty string.
        Query(db, "UPDATE users SET status = 'DISABLED', failed_login_attempts = 5, account_locked_until = '2999-01-01 00:00:00'");

        // The upper-case email matches the existing lower-case user, who is reactivated, unlocked
        // and given the new password. A new email with --ensure-admin joins organization 1 as
        // owner, and a missing database exits with 1.
        var reset = await RunAsync(null, "--database", db, "--email", "A@example.pl", "--password", "NoweHaslo99", "--ensure-admin");
        var added = await RunAsync(null, "--database", db, "--email", "b@example.pl", "--password", "Haslo5678", "--ensure-admin");
        var missing = await RunAsync(null, "--database", db + ".none", "--email", "a@example.pl", "--password", "Haslo1234", "--ensure-admin");

        Assert.Equal(0, reset.ExitCode);
        Assert.Contains("Existing database administrator updated", reset.Output);
        Assert.Equal("ACTIVE|0|", Query(db, "SELECT status || '|' || failed_login_attempts || '|' || IFNULL(account_locked_until, '') FROM users WHERE username = 'a@example.pl'"));
        Assert.True(BCrypt.Net.BCrypt.Verify("NoweHaslo99", Query(db, "SELECT password_hash FROM users WHERE username = 'a@example.pl'")));
        Assert.Contains("Fresh database ready: user=b@example.pl", added.Output);
        Assert.Equal("1|OWNER", Query(db, "SELECT m.account_id || '|' || m.organization_role FROM account_users m JOIN users u ON u.id = m.user_id WHERE u.username = 'b@example.pl'"));
        Assert.Equal(1, missing.ExitCode);
    }

    [Fact]
    public async Task Record_eula_acceptance_writes_the_bundled_version_once_per_version()
    {
        var dir = TestApp.NewDataDirectory();
        string[] args = ["--record-eula-acceptance", "--data-directory", dir, "--email", "Jan@Example.pl", "--license-id", "lic_1", "--eula-directory", RegulaminDirectory];

        // The first run sets a pending notification and a fixed acceptance time; the second run of
        // the same version updates that record rather than adding one and leaves the pending flag
        // cleared.
        var first = await RunAsync(null, [.. args, "--pending-notification", "--accepted-at", "2026-12-01T10:00:00+01:00"]);
        var second = await RunAsync(null, args);

        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Recorded Regulamin acceptance 1.0 for jan@example.pl", first.Output);
        Assert.Contains("Updated Regulamin acceptance 1.0", second.Output);
        var state = await EulaAcceptanceWriter.LoadStateAsync(Path.Combine(dir, EulaAcceptanceWriter.AcceptancesRelativePath));
        var record = Assert.Single(state.Acceptances);
        Assert.Equal(("jan@example.pl", false, "lic_1"), (state.CustomerEmail, state.PendingNotification, record.LicenseId));
        // The stored hash must match the stored snapshot of the Regulamin text.
        Assert.Equal(EulaAcceptanceWriter.Sha256Hex(record.ContentSnapshot), record.ContentSha256);
        Assert.StartsWith("# Regulamin", record.ContentSnapshot);
    }

    [Fact]
    public async Task Notify_registration_delivers_the_mail_to_the_smtp_stub()
    {
        await using var stubs = await TestApp.StartStubsAsync();

        var sent = await RunAsync(TestApp.StubMailSettings(stubs), "--notify-registration", "--email", "jan@example.pl", "--version", "1.0", "--license-id", "lic_7");
        // Overriding SMTP_PASSWORD makes delivery fail with exit code 2, so only the first message
        // reaches the stub.
        var wrongPassword = await RunAsync(
            new Dictionary<string, string>(TestApp.StubMailSettings(stubs)) { ["SMTP_PASSWORD"] = "zle" },
            "--notify-registration", "--email", "jan@example.pl", "--version", "1.0", "--license-id", "lic_7");

        Assert.Equal(0, sent.ExitCode);
        Assert.Equal(2, wrongPassword.ExitCode);
        var message = Assert.Single(stubs.Smtp.Messages());
        Assert.Equal("producent@norlavia.test", message.To.ToString());
        Assert.Contains("Numer Pliku licencyjnego (license_id): lic_7", message.TextBody);
        Assert.Contains("E-mail Licencjobiorcy: jan@example.pl", message.TextBody);
    }

    private sealed record Run(int ExitCode, string Output, string Error);

    /// <summary>
    /// Runs the bootstrap dll under dotnet from a fresh working directory and collects the exit
    /// code, stdout and stderr.
    /// </summary>
    private static async Task<Run> RunAsync(IDictionary<string, string>? environment, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = TestApp.NewDataDirectory() };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NorlaVia.InstallBootstrap.dll"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        // Drops inherited SMTP_ variables so only settings passed by the test reach the child
        // process.
        foreach (var key in info.Environment.Keys.Where(key => key.Contains("SMTP_", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            info.Environment.Remove(key);
        }

        // HOME and XDG_DATA_HOME point at the working directory so any per-user data the tool
        // writes stays inside the test folder.
        info.Environment["HOME"] = info.WorkingDirectory;
        info.Environment["XDG_DATA_HOME"] = info.WorkingDirectory;
        foreach (var pair in environment ?? new Dictionary<string, string>())
        {
            info.Environment[pair.Key] = pair.Value;
        }

        using var process = Process.Start(info)!;
        // Both streams are read while the process runs; waiting for exit first could block once a
        // pipe buffer fills.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new Run(process.ExitCode, await output, await error);
    }

    private static string Query(string databasePath, string sql)
    {
        // Pooling=False releases the file when the connection is disposed, so a later bootstrap
        // process finds no pooled handle open on it.
        using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row as invariant text, or an empty string when the
        // statement yields no value.
        return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
