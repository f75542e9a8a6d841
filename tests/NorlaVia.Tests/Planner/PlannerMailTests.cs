/*
 * Drives the planner's mail path through a local SMTP stub: saving settings, sending a test mail,
 * the background reminder service, and the validation of host, port and security. The stub's
 * password is written into the settings table with SQL after saving, and the tests then read
 * results both from the service calls and from the stub's received messages and the
 * planner_mail_logs table.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorlaVia.Application.Planner;
using NorlaVia.Infrastructure.Planner;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Planner;

/// <summary>
/// Poczta planisty na zaślepce SMTP. Hasło SMTP program zapisuje przez Windows DPAPI, niedostępne na Linuksie:
/// ustawienia zapisuje się bez hasła, a hasło zaślepki wpisuje się do bazy w postaci jawnej (format sprzed szyfrowania).
/// </summary>
public sealed class PlannerMailTests
{
    [Fact]
    public async Task Mail_settings_are_saved_and_the_test_mail_reaches_the_smtp_server()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var planner = app.Get<IPlannerService>();

        // Saved with no password, so the first send must fail before contacting the server.
        var saved = await SaveStubSettingsAsync(app, stubs.Smtp.Port);
        var withoutPassword = await planner.SendTestMailAsync();
        app.Scalar($"UPDATE planner_mail_settings SET password_protected = '{TestApp.StubPassword}'");
        var sent = await planner.SendTestMailAsync();
        // A wrong password makes the server refuse the login, and the error comes back with an
        // SMTP prefix.
        app.Scalar("UPDATE planner_mail_settings SET password_protected = 'złe-hasło'");
        var refused = await planner.SendTestMailAsync();

        Assert.Equal(("NONE", false), (saved.Security, saved.HasPassword));
        Assert.Equal((false, "Brak zapisanego hasła SMTP. Wpisz hasło i zapisz ustawienia."), withoutPassword);
        Assert.Equal((true, "Wiadomość testowa została wysłana."), sent);
        Assert.False(refused.Success);
        Assert.StartsWith("SMTP: ", refused.Message);
        // Only the one successful send reached the stub.
        var message = stubs.Smtp.Messages().Single();
        Assert.Equal(("NorlaVia — test Planera", "planista@norlavia.test", "ja@norlavia.test"), (message.Subject, message.From.Mailboxes.Single().Address, message.To.Mailboxes.Single().Address));
        Assert.True((await planner.GetMailSettingsAsync()).HasPassword);
    }

    [Fact]
    public async Task The_background_service_mails_reminders_before_on_and_after_the_due_date_once()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var planner = app.Get<IPlannerService>();
        await SaveStubSettingsAsync(app, stubs.Smtp.Port);
        app.Scalar($"UPDATE planner_mail_settings SET password_protected = '{TestApp.StubPassword}'");
        var today = DateOnly.FromDateTime(DateTime.Today);
        async Task<long> AddAsync(string title, int dueInDays, bool reminder, int? daysBefore = null) =>
            (await planner.SaveTaskAsync(new PlannerTaskDraft(null, title, null, null, null, "MEDIUM", today.AddDays(dueInDays), "", "NONE", 1, null, reminder, daysBefore))).Id;
        // Due in 3 days with a 3-day lead, so a reminder is due today.
        await AddAsync("Przegląd auta", 3, true, 3);
        // Due in 4 days with no lead given; no mail is expected for it.
        await AddAsync("Wizyta", 4, true);
        await AddAsync("Czynsz", 0, true);
        await AddAsync("Rachunek", -2, true);
        await AddAsync("Bez przypomnienia", 0, false);
        // Completed tasks get no reminder even when due today.
        await planner.CompleteTaskAsync(await AddAsync("Zrobione", 0, true));

        var service = app.Services.GetServices<IHostedService>().OfType<PlannerReminderBackgroundService>().Single();
        await service.StartAsync(CancellationToken.None);
        // Polls every 100 ms, up to 100 times, until the background pass has logged three mails.
        for (var wait = 0; wait < 100 && app.Scalar("SELECT COUNT(*) FROM planner_mail_logs") != "3"; wait++)
        {
            await Task.Delay(100);
        }

        await service.StopAsync(CancellationToken.None);
        // A second pass sends nothing, because the already logged reminders are not sent again.
        var again = await planner.ProcessDueRemindersAsync();

        // Ordinal ordering keeps the expected subject order independent of culture.
        Assert.Equal(
            ["Planer: dziś termin — Czynsz", "Planer: po terminie — Rachunek", "Planer: przypomnienie — Przegląd auta"],
            stubs.Smtp.Messages().Select(message => message.Subject).Order(StringComparer.Ordinal));
        // The reminder body carries the due date in ISO form.
        Assert.Contains($"Termin: {today.AddDays(3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}", stubs.Smtp.Messages().Single(m => m.Subject.EndsWith("auta", StringComparison.Ordinal)).TextBody);
        Assert.Equal((0, "3"), (again, app.Scalar("SELECT COUNT(*) FROM planner_mail_logs")));
    }

    [Theory]
    [InlineData(true, "", 2525, "NONE", "host", null)]
    [InlineData(true, "smtp.example.pl", 0, "NONE", "port", null)]
    [InlineData(true, "smtp.example.pl", 465, "STARTTLS", null, "SSL")]
    [InlineData(true, "smtp.example.pl", 587, "NONE", null, "STARTTLS")]
    [InlineData(false, "", 2525, "tls?", null, "STARTTLS")]
    public async Task Mail_settings_need_a_host_and_port_and_follow_the_port_security(bool enabled, string host, int port, string security, string? field, string? saved)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var draft = new PlannerMailSettingsDraft(enabled, host, port, security, "", null, "a@norlavia.test", "b@norlavia.test", 1, true, true);

        if (field is not null)
        {
            // An enabled setup with an empty host or a zero port is refused on that field.
            Assert.Equal(field, (await Assert.ThrowsAsync<PlannerValidationException>(() => app.Get<IPlannerService>().SaveMailSettingsAsync(draft))).Field);
        }
        else
        {
            // Port 465 is saved as SSL and 587 as STARTTLS whatever security was asked for, and
            // the disabled setup with an unknown value is saved with STARTTLS and no host check.
            Assert.Equal(saved, (await app.Get<IPlannerService>().SaveMailSettingsAsync(draft)).Security);
        }
    }

    /// <summary>
    /// Enabled settings for the stub on the local address with no TLS and no password.
    /// </summary>
    private static Task<PlannerMailSettingsView> SaveStubSettingsAsync(TestApp app, int port) =>
        app.Get<IPlannerService>().SaveMailSettingsAsync(new PlannerMailSettingsDraft(
            true, "127.0.0.1", port, "NONE", TestApp.StubUser, null, "planista@norlavia.test", "ja@norlavia.test", 1, true, true));
}
