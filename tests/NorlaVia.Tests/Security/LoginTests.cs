/*
 * Drives authentication and the related two-factor, trusted-device and audit services on a freshly
 * bootstrapped app. Counters, lock fields and audit rows are read straight from SQLite through
 * Scalar. Several tests edit the users table directly to create states the services do not offer:
 * a disabled account, an expired lock, or a plain TOTP secret. Lockout is checked for both wrong
 * passwords and wrong TOTP codes, which count towards the same failed_login_attempts field up to
 * the limit of five held in the private AuthenticationServiceLimits class.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Security;

public sealed class LoginTests
{
    [Fact]
    public async Task Login_signs_in_selects_the_organisation_and_writes_the_audit_log()
    {
        await using var app = await TestApp.CreateAsync();

        // A padded, upper-case email still signs in, and the session holds the lower-case
        // AdminEmail, so the address is trimmed and lower-cased.
        var user = await app.SignInAsync("  ADMIN@norlavia.test ");

        Assert.Equal(TestApp.AdminEmail, app.Get<IUserSession>().CurrentUser!.Username);
        Assert.Equal("ADMINISTRATOR", user.Role);
        // SignInAsync resolves the account context after authentication; the context and the
        // account scope then both point at the bootstrap organisation account.
        Assert.Equal(app.Bootstrap.OrganizationAccountId, app.Get<IAccountContext>().Current!.AccountId);
        Assert.Equal(app.Bootstrap.OrganizationAccountId, app.Get<IAccountScope>().CurrentAccountId);
        var audit = await app.Get<IAuditLogService>().QueryAsync(new AuditLogQuery(Action: "LOGIN_SUCCESS"));
        // There is exactly one LOGIN_SUCCESS row, and it carries the normalised username.
        Assert.Equal(TestApp.AdminEmail, Assert.Single(audit).Username);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_and_a_disabled_account_is_refused()
    {
        await using var app = await TestApp.CreateAsync();
        var auth = app.Get<IAuthenticationService>();

        // Each of the five wrong passwords is reported as invalid credentials, not yet as a lock.
        for (var i = 0; i < AuthenticationServiceLimits.MaxFailedLoginAttempts; i++)
        {
            Assert.Equal(AuthenticationFailure.InvalidCredentials, (await auth.AuthenticateAsync(TestApp.AdminEmail, "zle-haslo")).Failure);
        }

        // The sixth attempt is refused as locked even though the password is right.
        var locked = await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword);
        // Moving the lock into the past ends it, so the DISABLED status alone decides the next
        // result; the empty string Scalar returns for an UPDATE is ignored.
        app.Scalar("UPDATE users SET account_locked_until = '2000-01-01 00:00:00', status = 'DISABLED'");
        var disabled = await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword);
        // With ACTIVE restored and the lock already expired, the right password gets through.
        app.Scalar("UPDATE users SET status = 'ACTIVE'");
        var unlocked = await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword);

        Assert.Equal(AuthenticationFailure.Locked, locked.Failure);
        Assert.Equal(AuthenticationFailure.InactiveUser, disabled.Failure);
        Assert.True(unlocked.IsSuccessful);
        // SQLite's || joins the counter and the IFNULL of the lock; "0|" means zero failures and
        // no lock, so the successful login cleared both.
        Assert.Equal("0|", app.Scalar("SELECT failed_login_attempts || '|' || IFNULL(account_locked_until, '') FROM users"));
        // Six rows: the five wrong passwords plus one of the two later refusals; the other refusal
        // is not logged as LOGIN_FAILED.
        Assert.Equal("6", app.Scalar("SELECT COUNT(*) FROM audit_logs WHERE action = 'LOGIN_FAILED'"));
    }

    [Fact]
    public async Task A_new_user_must_change_the_password_and_changing_it_follows_the_rules()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // The admin creates the member while signed in, and the new member starts with
        // MustChangePassword set.
        await app.Get<IOrgUsersService>().CreateAsync(new CreateOrgUserRequest("ola@norlavia.test", "Ola", "Pierwsze123", "MEMBER"));
        var auth = app.Get<IAuthenticationService>();

        var first = await app.SignInAsync("ola@norlavia.test", "Pierwsze123");
        // ChangeOwnPasswordAsync acts on the session user, now the new member; a wrong current
        // password, reusing the same password and a seven-character password are each refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => auth.ChangeOwnPasswordAsync("zle-haslo", "Drugie12345"));
        await Assert.ThrowsAsync<ArgumentException>(() => auth.ChangeOwnPasswordAsync("Pierwsze123", "Pierwsze123"));
        await Assert.ThrowsAsync<ArgumentException>(() => auth.ChangeOwnPasswordAsync("Pierwsze123", "krotkie"));
        await auth.ChangeOwnPasswordAsync("Pierwsze123", "Drugie12345");

        // The flag was set at first sign-in and is cleared in the session by the change; the old
        // password then fails and the new one signs in without the flag.
        Assert.True(first.MustChangePassword);
        Assert.False(app.Get<IUserSession>().CurrentUser!.MustChangePassword);
        Assert.False((await auth.AuthenticateAsync("ola@norlavia.test", "Pierwsze123")).IsSuccessful);
        Assert.False((await auth.AuthenticateAsync("ola@norlavia.test", "Drugie12345")).User!.MustChangePassword);
    }

    [Fact]
    public async Task Two_factor_login_asks_for_the_totp_code_and_refuses_a_wrong_one()
    {
        await using var app = await TestApp.CreateAsync();
        // Sekret zapisany jawnie (format sprzed szyfrowania DPAPI, które działa tylko na Windows).
        app.Scalar("UPDATE users SET two_factor_enabled = 1, two_factor_method = 'TOTP', two_factor_secret = 'GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ'");
        var auth = app.Get<IAuthenticationService>();

        // The right password only opens a challenge: RequiresTwoFactor is set and the session
        // stays empty.
        var challenge = await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword);
        var wrong = await auth.VerifyTwoFactorAsync("000000", trustDevice: false);
        // Cancelling drops the challenge, so afterwards even a code generated for the current time
        // is refused.
        auth.CancelTwoFactorChallenge();
        var withoutChallenge = await auth.VerifyTwoFactorAsync(app.Get<ITotpService>().GenerateCode("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"), trustDevice: false);

        Assert.True(challenge.RequiresTwoFactor);
        Assert.Null(app.Get<IUserSession>().CurrentUser);
        Assert.Equal(AuthenticationFailure.InvalidTwoFactorCode, wrong.Failure);
        Assert.Equal(AuthenticationFailure.InvalidTwoFactorCode, withoutChallenge.Failure);
        // There is one invalid_totp row: the wrong code is logged, but the code sent without a
        // challenge is not logged with that detail.
        Assert.Equal("1", app.Scalar("SELECT COUNT(*) FROM audit_logs WHERE details = 'invalid_totp'"));
    }

    [Fact]
    public async Task Five_wrong_totp_codes_lock_the_account()
    {
        await using var app = await TestApp.CreateAsync();
        app.Scalar("UPDATE users SET two_factor_enabled = 1, two_factor_method = 'TOTP', two_factor_secret = 'GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ'");
        var auth = app.Get<IAuthenticationService>();

        // Opens the challenge that the five codes below are checked against.
        await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword);
        for (var i = 0; i < AuthenticationServiceLimits.MaxFailedLoginAttempts; i++)
        {
            Assert.Equal(AuthenticationFailure.InvalidTwoFactorCode, (await auth.VerifyTwoFactorAsync("000000", trustDevice: false)).Failure);
        }

        // Five wrong TOTP codes lock the account the same way five wrong passwords do, and the
        // shared counter stands at 5.
        Assert.Equal(AuthenticationFailure.Locked, (await auth.AuthenticateAsync(TestApp.AdminEmail, TestApp.AdminPassword)).Failure);
        Assert.Equal("5", app.Scalar("SELECT failed_login_attempts FROM users"));
    }

    [Theory]
    [InlineData(59L, "287082")]
    public void Totp_codes_follow_rfc6238_and_accept_a_small_clock_drift(long unixTime, string code)
    {
        var totp = new NorlaVia.Infrastructure.Security.TotpService();
        var at = DateTimeOffset.FromUnixTimeSeconds(unixTime);
        // The secret is given in lower case with spaces, so GenerateCode and VerifyCode must
        // accept it in that form.
        const string secret = "gezd gnbv gy3t qojq gezd gnbv gy3t qojq";

        // The code at Unix time 59 must equal the fixed expected value.
        Assert.Equal(code, totp.GenerateCode(secret, at));
        // With drift 2, the code is accepted 60 seconds later and rejected 120 seconds later; with
        // RFC 6238's usual 30-second steps, these gaps are two and four steps.
        Assert.True(totp.VerifyCode(secret, code, 2, at.AddSeconds(60)));
        Assert.False(totp.VerifyCode(secret, code, 2, at.AddSeconds(120)));
    }

    [Fact]
    public async Task Two_factor_setup_checks_the_code_before_enabling()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var twoFactor = app.Get<ITwoFactorService>();

        // Confirming before BeginSetupAsync is an invalid operation; after it, a wrong code is an
        // argument error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => twoFactor.ConfirmSetupAsync("123456"));
        var setup = await twoFactor.BeginSetupAsync();
        await Assert.ThrowsAsync<ArgumentException>(() => twoFactor.ConfirmSetupAsync("000000"));

        // The provisioning URI starts with the percent-encoded issuer and account label, followed
        // by the secret returned from setup.
        Assert.StartsWith("otpauth://totp/NorlaVia%3Aadmin%40norlavia.test?secret=" + setup.Secret, setup.OtpAuthUri);
        // After a failed confirmation, two-factor stays disabled.
        Assert.False(await twoFactor.IsEnabledAsync());
    }

    [Fact]
    public async Task Trusted_devices_list_only_the_users_current_ones_and_can_be_revoked()
    {
        await using var app = await TestApp.CreateAsync();
        var user = await app.SignInAsync();
        // Inserts three rows: a live one for the signed-in user, an expired one for the same user,
        // and a live one for a different user id.
        app.Scalar($"""
            INSERT INTO user_trusted_devices (user_id, token_hash, trusted_until, created_at) VALUES
              ({user.Id}, 'a', '2999-01-01 00:00:00', '2026-01-01 00:00:00'),
              ({user.Id}, 'b', '2001-01-01 00:00:00', '2000-12-01 00:00:00'),
              ({user.Id + 1}, 'c', '2999-01-01 00:00:00', '2026-01-01 00:00:00')
            """);
        var devices = app.Get<ITrustedDeviceService>();

        // Only the live row of the signed-in user is listed, and it is not marked as current.
        var listed = await devices.ListAsync();
        await devices.RevokeAsync(listed.Single().Id);

        Assert.False(listed.Single().IsCurrent);
        Assert.Empty(await devices.ListAsync());
        Assert.False(await devices.IsCurrentDeviceTrustedAsync(user.Id));
        // Two rows remain, the expired one and the other user's, so revoking deletes the listed
        // row and listing leaves expired rows in place.
        Assert.Equal("2", app.Scalar("SELECT COUNT(*) FROM user_trusted_devices"));
    }

    private static class AuthenticationServiceLimits
    {
        /// <summary>
        /// Both lockout tests use this as the number of failing attempts before a lock.
        /// </summary>
        public const int MaxFailedLoginAttempts = 5;
    }
}
