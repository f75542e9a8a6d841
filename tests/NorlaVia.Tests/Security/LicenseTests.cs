/*
 * Runs the licence services of a freshly bootstrapped app that has no licence file and no signing
 * secret configured, and checks what each one refuses or leaves behind. Licence files are written
 * straight into the data directory. One is a purchase-style file without a signature field. The
 * other, from WriteHandMadeLicenceAsync, carries a placeholder signature, and it neither raises
 * the no-licence user cap nor opens modules beyond the expected set. Steps that need mail are
 * tried both before and after UseMailStub writes the SMTP settings. Reminder code that sits behind
 * the licence check is reached by giving LicenseExpiryReminderService a ValidLicence with a fixed
 * status.
 */
using System.Text.Json;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Security;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Security;

/// <summary>Licencja jest egzekwowana i nie ma tu ważnej: testy pokazują odmowy i kod za kontrolą.</summary>
public sealed class LicenseTests
{
    /// <summary>
    /// All three calls run without a licence: the status is read first, then activating an unsigned
    /// file and issuing a registration licence are both tried, and neither may create the licence
    /// file.
    /// </summary>
    [Fact]
    public async Task Without_a_licence_file_the_status_is_invalid_and_an_unsigned_file_is_refused()
    {
        await using var app = await TestApp.CreateAsync();
        var licenses = app.Get<ILicenseService>();
        var file = Path.Combine(app.DataDirectory, "kupiona-licencja.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["license_id"] = "lic_obca", ["sku"] = "PREMIUM", ["expires_at"] = "2099-01-01T00:00:00Z", ["modules"] = new[] { "gpw_alpha" },
        }));

        var status = await licenses.GetStatusAsync();
        var activation = await licenses.ActivateFromFileAsync(file);
        var registration = await licenses.IssueRegistrationLicenseAsync("jan@example.pl");

        // One tuple assertion checks four fields together: with no licence the status is invalid,
        // enforced, has reason "missing" and caps users at 5.
        Assert.Equal((false, true, "missing", 5), (status.IsValid, status.IsEnforced, status.Reason, status.MaxUsers));
        Assert.False(activation.Success);
        // The expected refusal names the missing signing secret, not the signature field that the
        // file also lacks.
        Assert.Equal("Brak sekretu podpisu licencji w konfiguracji.", activation.Message);
        Assert.False(registration.Success);
        // Neither failed call may copy anything into the licence location.
        Assert.False(File.Exists(app.Get<IAppPaths>().LicensePath));
    }

    /// <summary>
    /// The service refuses acceptance in three ways. An acceptance is then written directly with
    /// EulaAcceptanceWriter, which leaves a notice pending, and the retries show that the notice is
    /// mailed exactly once after mail settings appear.
    /// </summary>
    [Fact]
    public async Task Regulamin_acceptance_is_refused_without_a_licence_and_a_pending_notice_is_sent_later()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        var eula = app.Get<IEulaLicenseService>();

        var status = await eula.GetStatusAsync();
        // Each refused call differs from a valid request in one input, so each message points to a
        // single check.
        var notTicked = await eula.AcceptAsync("jan@example.pl", accepted: false);
        var badEmail = await eula.AcceptAsync("jan-example.pl", accepted: true);
        var withoutLicence = await eula.AcceptAsync("jan@example.pl", accepted: true);
        // Records an acceptance of the bundled Regulamin directly in the data directory, which
        // skips the licence check that refused the service call, and leaves a notification
        // pending.
        await EulaAcceptanceWriter.RecordAsync(app.DataDirectory, app.Get<IAppPaths>().BundledEulaDirectory, "jan@example.pl", "lic_instalator", true, null);
        // No mail settings exist yet, so this retry cannot send; the single message asserted later
        // shows the notice was still pending after it.
        await eula.RetryPendingNotificationAsync();
        app.UseMailStub(stubs);
        await eula.RetryPendingNotificationAsync();
        // A second retry after a successful send must not mail again, which the single-message
        // assertion checks.
        await eula.RetryPendingNotificationAsync();
        var after = await eula.GetStatusAsync();

        Assert.Equal(("1.0", "Regulamin korzystania z programu NorlaVia", "2026-01-01", true), (status.Bundled.Version, status.Bundled.Title, status.Bundled.EffectiveDate, status.AcceptanceRequired));
        Assert.Equal("Zaznacz akceptację Regulaminu.", notTicked.Message);
        Assert.Equal("Podaj prawidłowy adres e-mail.", badEmail.Message);
        Assert.False(withoutLicence.Success);
        // This text ends in "(.env)", unlike the activation refusal in the first test, and the
        // assertion compares it exactly.
        Assert.Equal("Brak sekretu podpisu licencji w konfiguracji (.env).", withoutLicence.Message);
        Assert.Contains("lic_instalator", Assert.Single(stubs.Smtp.Messages()).TextBody);
        // After the send, the accepted version is 1.0, acceptance is no longer required and
        // nothing is pending.
        Assert.Equal(("1.0", false, false), (after.AcceptedVersion, after.AcceptanceRequired, after.State.PendingNotification));
    }

    [Fact]
    public async Task Renewal_request_is_mailed_with_the_instance_and_then_waits_a_day()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var renewal = app.Get<ILicenseRenewalRequestService>();

        // Without producer-mail.env the submission fails; because the next one succeeds, a failed
        // attempt does not start the one-day wait.
        var noMail = await renewal.SubmitAsync();
        app.UseMailStub(stubs);
        var sent = await renewal.SubmitAsync();
        var again = await renewal.SubmitAsync();

        Assert.False(noMail.Success);
        Assert.True(sent.Success);
        Assert.False(again.Success);
        // The repeat is refused, and its next allowed time is exactly one day after the successful
        // request: a request at 10:00 allows the next at 10:00 the following day.
        Assert.Equal(sent.LastRequestedAt!.Value.AddDays(1), again.NextAllowedAt);
        var body = Assert.Single(stubs.Smtp.Messages()).TextBody;
        // GetOrCreateInstanceId, called after the send, must return the same id that the mail
        // already carried.
        Assert.Contains($"Identyfikator instancji (instance_id): {app.Get<IInstallationInstanceService>().GetOrCreateInstanceId()}", body);
        Assert.Contains($"E-mail Licencjobiorcy: {TestApp.AdminEmail}", body);
        // A successful submission leaves a record file at LicenseRenewalRequestPath.
        Assert.True(File.Exists(app.Get<IAppPaths>().LicenseRenewalRequestPath));
    }

    [Fact]
    public async Task Expiry_reminder_is_silent_without_a_licence()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();

        // With no licence, the reminder service returns null even for a signed-in administrator.
        Assert.Null(await app.Get<ILicenseExpiryReminderService>().GetPendingReminderAsync());
    }

    /// <summary>
    /// With 40 days left there is no reminder, with 30 the 30-day threshold applies, and an already
    /// expired licence (-1) gives none; in every case a second query finds nothing.
    /// </summary>
    [Theory]
    [InlineData(40, null)]
    [InlineData(30, 30)]
    [InlineData(-1, null)]
    public async Task Expiry_reminder_behind_the_licence_check_picks_the_nearest_threshold_once(int daysLeft, int? expectedThreshold)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // The expiry is set to midday UTC, daysLeft days from today, so whenever the test runs it
        // lies between daysLeft - 0.5 and daysLeft + 0.5 days ahead; for 30 that is 29.5 to 30.5
        // days.
        var expires = DateTimeOffset.UtcNow.Date.AddDays(daysLeft).AddHours(12);
        var licence = new ValidLicence(new LicenseStatus(true, true, null, "lic_1", "PREMIUM", 2, 1, new DateTimeOffset(expires, TimeSpan.Zero), null));
        // The service is built by hand around ValidLicence so the reminder code runs past a
        // licence check that the real status would fail; it uses the system clock, the same clock
        // that set the expiry.
        var reminders = new LicenseExpiryReminderService(licence, app.Get<IUserSession>(), app.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<NorlaVia.Infrastructure.Persistence.BranotoDbContext>>(), TimeProvider.System);

        var reminder = await reminders.GetPendingReminderAsync();
        // Only a returned reminder is marked as shown; in the no-reminder cases the second query
        // checks that a repeat call stays empty.
        if (reminder is not null)
        {
            await reminders.MarkReminderShownAsync(reminder);
        }

        // reminder?.DaysBefore is null whenever no reminder came back, which matches the null
        // expectations.
        Assert.Equal(expectedThreshold, reminder?.DaysBefore);
        Assert.Null(await reminders.GetPendingReminderAsync());
    }

    /// <summary>
    /// A member signs in after a hand-made file listing finance, admin_tools, global_functions and
    /// gpw_alpha has been written to the licence path.
    /// </summary>
    [Fact]
    public async Task Hand_made_licence_file_leaves_a_member_with_the_plan_modules()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // The member is created before the file exists, while the no-licence cap applies.
        await app.Get<IOrgUsersService>().CreateAsync(new CreateOrgUserRequest("member@norlavia.test", null, "Haslo12345", "MEMBER"));
        await WriteHandMadeLicenceAsync(app.Get<IAppPaths>().LicensePath);
        await app.SignInAsync("member@norlavia.test", "Haslo12345");

        var member = await app.Get<IPermissionService>().GetAllowedModulesAsync();

        // Order() sorts the modules so the comparison does not depend on the order the service
        // returns them in; the list includes finance but none of the file's other three modules.
        Assert.Equal(["accounts", "assets", "finance", "invest", "notifications", "planer", "portfolio_goals_manage", "projects", "rentals"], member.Order());
    }

    [Fact]
    public async Task Hand_made_licence_file_keeps_the_no_licence_cap_of_local_accounts()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        await WriteHandMadeLicenceAsync(app.Get<IAppPaths>().LicensePath);
        var users = app.Get<IOrgUsersService>();
        // The bootstrap administrator plus these four members make five accounts, which matches
        // the MaxUsers of 5 reported without a licence; the file's max_users of 50 has no effect.
        for (var i = 1; i <= 4; i++)
        {
            await users.CreateAsync(new CreateOrgUserRequest($"user{i}@norlavia.test", null, "Haslo12345", "MEMBER"));
        }

        // The next member would be the sixth account, so creating it throws with the cap message.
        var overLimit = await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateAsync(new CreateOrgUserRequest("user5@norlavia.test", null, "Haslo12345", "MEMBER")));

        Assert.Equal("Osiągnięto limit Kont lokalnych wynikający z Pliku licencyjnego.", overLimit.Message);
    }

    [Fact]
    public async Task Unsigned_licence_activated_without_enforcement_does_not_open_gpw_alpha()
    {
        // EnforceLicense "false" is a non-null setting, so Compose adds it alongside the default
        // addresses.
        await using var app = await TestApp.CreateAsync(new Dictionary<string, string?> { ["Branoto:EnforceLicense"] = "false" });
        await app.Get<NorlaVia.Application.Foundation.IStartupHealthService>().CheckAsync();
        await app.SignInAsync();
        var file = Path.Combine(app.DataDirectory, "licence.json");
        await WriteHandMadeLicenceAsync(file);

        // With enforcement off, the unsigned file activates successfully.
        var activation = await app.Get<ILicenseService>().ActivateFromFileAsync(file);

        Assert.True(activation.Success);
        // Successful activation still leaves the gpw_alpha gate locked, even though the file lists
        // that module.
        Assert.False(await app.Get<NorlaVia.Application.Alpha.IAlphaLicenseGate>().IsUnlockedAsync());
    }

    /// <summary>
    /// Writes a licence with max_users 50, four modules and a signature field made of 64 repeated
    /// characters that no signing produced.
    /// </summary>
    private static Task WriteHandMadeLicenceAsync(string path)
    {
        // The licence path's directory may be missing in a fresh data directory; CreateDirectory
        // does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return File.WriteAllTextAsync(path, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["license_id"] = "lic_reczna", ["sku"] = "PREMIUM", ["expires_at"] = "2099-01-01T00:00:00Z", ["max_users"] = 50,
            ["modules"] = new[] { "finance", "admin_tools", "global_functions", "gpw_alpha" }, ["signature"] = new string('a', 64),
        }));
    }

    /// <summary>Stan licencji podany wprost, żeby sprawdzić kod za kontrolą licencji.</summary>
    private sealed class ValidLicence(LicenseStatus status) : ILicenseService
    {
        /// <summary>
        /// Returns the same fixed status on every call; the two other members throw, so any test
        /// that reaches activation or registration through this fake fails loudly.
        /// </summary>
        public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(status);

        public Task<LicenseActivationResult> ActivateFromFileAsync(string sourcePath, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<LicenseActivationResult> IssueRegistrationLicenseAsync(string customerEmail, string? preferredLicenseId = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
