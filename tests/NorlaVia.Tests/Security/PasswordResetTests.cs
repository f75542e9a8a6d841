/*
 * Requests password-reset codes through the stub SMTP server, extracts the six-digit code from the
 * mail body with a regex and confirms it. The tests check one-time use, the burn after five wrong
 * attempts, the request rate limit, and the status returned when producer-mail.env is absent.
 */
using System.Text.RegularExpressions;
using NorlaVia.Application.Security;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Security;

public sealed class PasswordResetTests
{
    [Fact]
    public async Task Reset_code_sent_by_mail_sets_a_new_password_once()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        app.UseMailStub(stubs);
        var reset = app.Get<IPasswordResetService>();

        // Padded, mixed-case input is accepted, and the mail goes to the lower-case AdminEmail.
        var requested = await reset.RequestResetAsync(" Admin@NorlaVia.test ");
        var mail = Assert.Single(stubs.Smtp.Messages());
        var code = Regex.Match(mail.TextBody, @"kod weryfikacyjny: (\d{6})").Groups[1].Value;
        await reset.ConfirmResetAsync(TestApp.AdminEmail, code, "NoweHaslo123");

        Assert.Equal(PasswordResetRequestStatus.Accepted, requested.Status);
        Assert.Equal(TestApp.AdminEmail, mail.To.ToString());
        await app.SignInAsync(TestApp.AdminEmail, "NoweHaslo123");
        // The same code is refused once it has set a password.
        await Assert.ThrowsAsync<ArgumentException>(() => reset.ConfirmResetAsync(TestApp.AdminEmail, code, "Jeszcze1234"));
    }

    [Fact]
    public async Task Wrong_codes_burn_the_code_and_requests_are_rate_limited()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync();
        app.UseMailStub(stubs);
        var reset = app.Get<IPasswordResetService>();

        await reset.RequestResetAsync(TestApp.AdminEmail);
        var code = Regex.Match(stubs.Smtp.Messages()[0].TextBody, @"(\d{6})").Value;
        // Picks a six-digit guess that cannot equal the real code.
        var wrong = code == "000000" ? "111111" : "000000";
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            var error = await Assert.ThrowsAsync<ArgumentException>(() => reset.ConfirmResetAsync(TestApp.AdminEmail, wrong, "NoweHaslo123"));
            // Attempts 1 to 4 report a wrong code; the fifth reports the attempt limit.
            Assert.Equal(attempt == 5 ? "Przekroczono limit prób. Poproś o nowy kod." : "Nieprawidłowy kod weryfikacyjny.", error.Message);
        }

        // After the limit, even the correct code is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => reset.ConfirmResetAsync(TestApp.AdminEmail, code, "NoweHaslo123"));
        var second = await reset.RequestResetAsync(TestApp.AdminEmail);
        var third = await reset.RequestResetAsync(TestApp.AdminEmail);
        var fourth = await reset.RequestResetAsync(TestApp.AdminEmail);
        var unknown = await reset.RequestResetAsync("nikt@norlavia.test");

        // The three requests before the fourth pass, and the fourth is rate limited; an unknown
        // address also gets Accepted, yet only those three accepted requests for the admin
        // produced mail.
        Assert.Equal([PasswordResetRequestStatus.Accepted, PasswordResetRequestStatus.Accepted, PasswordResetRequestStatus.RateLimited, PasswordResetRequestStatus.Accepted],
            new[] { second.Status, third.Status, fourth.Status, unknown.Status });
        Assert.Equal(3, stubs.Smtp.Messages().Count);
    }

    [Fact]
    public async Task Without_mail_settings_the_reset_reports_mail_unavailable()
    {
        await using var app = await TestApp.CreateAsync();

        var result = await app.Get<IPasswordResetService>().RequestResetAsync(TestApp.AdminEmail);

        // With no producer-mail.env in the data directory, the request reports that mail is
        // unavailable.
        Assert.Equal(PasswordResetRequestStatus.MailUnavailable, result.Status);
    }
}
