using BCrypt.Net;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class AuthenticationService : IAuthenticationService
{
    private readonly IDbContextFactory<BranotoDbContext> contextaFabryka;
    private readonly IUserSession sesjaUzytkownika;
    private readonly ITotpService wspolnaUsluga;
    private readonly ITrustedDeviceService zaufaneUrzadzenia;
    private readonly IAuditLogService rejestrDziennikaAudytu;
    private readonly TimeProvider TimeProvider;

    public AuthenticationService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        ITotpService totpService,
        ITrustedDeviceService trustedDeviceService,
        IAuditLogService auditLogService,
        TimeProvider timeProvider)
    {
        contextaFabryka = contextFactory;
        sesjaUzytkownika = userSession;
        wspolnaUsluga = totpService;
        zaufaneUrzadzenia = trustedDeviceService;
        rejestrDziennikaAudytu = auditLogService;
        this.TimeProvider = timeProvider;
    }

    public const int MaxFailedLoginAttempts = 5;
    public const int LockoutMinutes = 15;

    private PendingChallenge? _pendingChallenge;

    public async Task<AuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        _pendingChallenge = null;
        string normalizedUsername = username.Trim().ToLowerInvariant();
        if (normalizedUsername.Length == 0 || password.Length == 0)
        {
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        await using BranotoDbContext context = await contextaFabryka.CreateDbContextAsync(cancellationToken);
        User? user = await context.Users
            .SingleOrDefaultAsync(candidate => candidate.Username == normalizedUsername, cancellationToken);
        if (user is null)
        {
            await this.rejestrDziennikaAudytu.WriteAsync("LOGIN_FAILED", normalizedUsername, "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        var now = TimeProvider.GetUtcNow().UtcDateTime;
        if (user.AccountLockedUntil is { } lockedUntil && lockedUntil > now)
        {
            await this.rejestrDziennikaAudytu.WriteAsync("LOGIN_FAILED", "locked", "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.Locked);
        }

        if (!VerifyPassword(password, user.PasswordHash))
        {
            user.FailedLoginAttempts += 1;
            if (user.FailedLoginAttempts >= MaxFailedLoginAttempts)
            {
                user.AccountLockedUntil = now.AddMinutes(LockoutMinutes);
            }

            user.UpdatedAt = now;
            await context.SaveChangesAsync(cancellationToken);
            await this.rejestrDziennikaAudytu.WriteAsync("LOGIN_FAILED", normalizedUsername, "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        if (!string.Equals(user.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticationResult.Failed(AuthenticationFailure.InactiveUser);
        }

        AuthenticatedUser authenticatedUser = ToAuthenticatedUser(user);
        if (user.TwoFactorEnabled
            && string.Equals(user.TwoFactorMethod, "TOTP", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(user.TwoFactorSecret))
        {
            if (await zaufaneUrzadzenia.IsCurrentDeviceTrustedAsync(user.Id, cancellationToken))
                return await CompleteLoginAsync(context, user, authenticatedUser, cancellationToken);

            string sekret = SecretProtector.Unprotect(user.TwoFactorSecret!);
            _pendingChallenge = new PendingChallenge(user.Id, sekret, authenticatedUser);
            return AuthenticationResult.ChallengeTwoFactor(authenticatedUser);
        }

        return await CompleteLoginAsync(context, user, authenticatedUser, cancellationToken);
    }

    public async Task<AuthenticationResult> VerifyTwoFactorAsync(
        string code,
        bool trustDevice,
        CancellationToken cancellationToken = default)
    {
        if (_pendingChallenge is null)
        {
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidTwoFactorCode);
        }

        if (!this.wspolnaUsluga.VerifyCode(_pendingChallenge.Secret, code, 2))
        {
            int failedUserId = _pendingChallenge.UserId;
            await using (BranotoDbContext failedContext = await contextaFabryka.CreateDbContextAsync(cancellationToken))
            {
                User failedUser = await failedContext.Users.SingleAsync(
                    candidate => candidate.Id == failedUserId,
                    cancellationToken);
                var failedAt = TimeProvider.GetUtcNow().UtcDateTime;
                failedUser.FailedLoginAttempts += 1;
                if (failedUser.FailedLoginAttempts >= MaxFailedLoginAttempts)
                {
                    failedUser.AccountLockedUntil = failedAt.AddMinutes(LockoutMinutes);
                    _pendingChallenge = null;
                }

                failedUser.UpdatedAt = failedAt;
                await failedContext.SaveChangesAsync(cancellationToken);
            }

            await this.rejestrDziennikaAudytu.WriteAsync("LOGIN_FAILED", "invalid_totp", "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidTwoFactorCode);
        }

        await using BranotoDbContext context = await contextaFabryka.CreateDbContextAsync(cancellationToken);
        User user = await context.Users.SingleAsync(
            candidate => candidate.Id == _pendingChallenge.UserId,
            cancellationToken);
        if (trustDevice)
        {
            await this.zaufaneUrzadzenia.TrustCurrentDeviceAsync(user.Id, cancellationToken);
        }

        AuthenticationResult result = await CompleteLoginAsync(
            context,
            user,
            _pendingChallenge.User,
            cancellationToken);
        _pendingChallenge = null;
        return result;
    }

    public void CancelTwoFactorChallenge()
    {
        _pendingChallenge = null;
    }

    public async Task ChangeOwnPasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        var utrzymanaSesja = this.sesjaUzytkownika.CurrentUser
            ?? throw new InvalidOperationException("Wymagane zalogowanie.");

        PasswordPolicy.Validate(newPassword, nameof(newPassword));
        if (string.Equals(currentPassword, newPassword, StringComparison.Ordinal))
        {
            throw new ArgumentException("Nowe hasło musi różnić się od obecnego.", nameof(newPassword));
        }

        await using var kontekst = await contextaFabryka.CreateDbContextAsync(cancellationToken);
        User uzytkownik = await kontekst.Users.SingleAsync(
            candidate => candidate.Id == utrzymanaSesja.Id,
            cancellationToken);

        if (!VerifyPassword(currentPassword, uzytkownik.PasswordHash))
        {
            throw new ArgumentException("Nieprawidłowe obecne hasło.", nameof(currentPassword));
        }

        uzytkownik.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        uzytkownik.MustChangePassword = false;
        uzytkownik.FailedLoginAttempts = 0;
        uzytkownik.AccountLockedUntil = null;
        uzytkownik.UpdatedAt = this.TimeProvider.GetUtcNow().UtcDateTime;
        await kontekst.SaveChangesAsync(cancellationToken);

        this.sesjaUzytkownika.SignIn(utrzymanaSesja with { MustChangePassword = false });
        await this.rejestrDziennikaAudytu.WriteAsync("PASSWORD_CHANGED", null, "PASSWORD_CHANGED", "auth", "SUCCESS", cancellationToken);
    }

    private async Task<AuthenticationResult> CompleteLoginAsync(
        BranotoDbContext context,
        User user,
        AuthenticatedUser authenticatedUser,
        CancellationToken cancellationToken)
    {
        user.FailedLoginAttempts = 0;
        user.AccountLockedUntil = null;
        user.LastLoginAt = TimeProvider.GetUtcNow().UtcDateTime;
        user.UpdatedAt = user.LastLoginAt.Value;
        await context.SaveChangesAsync(cancellationToken);

        // Legacy per-user secrets are protected on first successful login so
        // pre-hardening data is upgraded without an out-of-band migration.
        if (!string.IsNullOrWhiteSpace(user.TwoFactorSecret) && !SecretProtector.IsProtected(user.TwoFactorSecret))
        {
            try
            {
                user.TwoFactorSecret = SecretProtector.Protect(user.TwoFactorSecret);
                user.UpdatedAt = TimeProvider.GetUtcNow().UtcDateTime;
                await context.SaveChangesAsync(cancellationToken);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Leave the secret untouched rather than losing the login.
            }
        }

        this.sesjaUzytkownika.SignIn(authenticatedUser);
        await this.rejestrDziennikaAudytu.WriteAsync("LOGIN_SUCCESS", null, "LOGIN_SUCCESS", "auth", "SUCCESS", cancellationToken);
        return AuthenticationResult.Success(authenticatedUser);
    }

    private static AuthenticatedUser ToAuthenticatedUser(User user)
    {
        return new AuthenticatedUser(
            user.Id,
            user.Username,
            string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName,
            user.Role,
            user.Status,
            user.MustChangePassword,
            user.TwoFactorEnabled);
    }

    private static bool VerifyPassword(string password, string passwordHash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, passwordHash, enhancedEntropy: false, hashType: HashType.SHA384);
        }
        catch (SaltParseException)
        {
            // A hash that does not carry valid BCrypt salt metadata cannot match anything.
            return false;
        }
    }

    private sealed record PendingChallenge(int UserId, string Secret, AuthenticatedUser User);
}
