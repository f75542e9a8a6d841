/*
 * Signs users in against stored BCrypt hashes, locking an account after repeated failures and
 * adding a TOTP step when one is configured. AuthenticateAsync checks the lock, then the password,
 * then the status. It either finishes the login or, when TOTP applies and the device is not
 * trusted, keeps a PendingChallenge in this instance for VerifyTwoFactorAsync to use. Both calls
 * must therefore reach the same service instance. Every successful login passes through
 * CompleteLoginAsync, which resets the counters, protects a plain TOTP secret, signs the session
 * in and writes an audit entry.
 */
using BCrypt.Net;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class AuthenticationService : IAuthenticationService
{
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly ITotpService _totpService;
    private readonly ITrustedDeviceService _trustedDeviceService;
    private readonly IAuditLogService _auditLogService;
    private readonly TimeProvider _timeProvider;

    public AuthenticationService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        ITotpService totpService,
        ITrustedDeviceService trustedDeviceService,
        IAuditLogService auditLogService,
        TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _totpService = totpService;
        _trustedDeviceService = trustedDeviceService;
        _auditLogService = auditLogService;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// A failed password and a failed TOTP code both count toward the limit; a successful login or
    /// a password change resets the counter. The counter is not reset when a lock expires, so a
    /// failure after that reaches the limit again at once and locks the account again.
    /// </summary>
    public const int MaxFailedLoginAttempts = 5;
    public const int LockoutMinutes = 15;

    /// <summary>
    /// Login that is waiting for its TOTP code. It is cleared at the start of each
    /// AuthenticateAsync call, after a completed verification, on cancel, and when a TOTP failure
    /// locks the account.
    /// </summary>
    private PendingChallenge? _pendingChallenge;

    public async Task<AuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        _pendingChallenge = null;
        // Usernames are trimmed and lower-cased before the lookup, so " ADMIN " searches for
        // "admin". Only stored names in lower case can match.
        string normalizedUsername = username.Trim().ToLowerInvariant();
        if (normalizedUsername.Length == 0 || password.Length == 0)
        {
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        await using BranotoDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        User? user = await context.Users
            .SingleOrDefaultAsync(candidate => candidate.Username == normalizedUsername, cancellationToken);
        if (user is null)
        {
            // An unknown username returns the same InvalidCredentials as a wrong password, so
            // callers cannot tell the two apart.
            await _auditLogService.WriteAsync("LOGIN_FAILED", normalizedUsername, "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // The lock is checked before the password, so even a correct password is refused until
        // AccountLockedUntil has passed.
        if (user.AccountLockedUntil is { } lockedUntil && lockedUntil > now)
        {
            await _auditLogService.WriteAsync("LOGIN_FAILED", "locked", "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.Locked);
        }

        if (!VerifyPassword(password, user.PasswordHash))
        {
            // Example: a counter at 4 becomes 5, which reaches MaxFailedLoginAttempts and sets the
            // lock to now plus 15 minutes. The counter itself stays at 5.
            user.FailedLoginAttempts += 1;
            if (user.FailedLoginAttempts >= MaxFailedLoginAttempts)
            {
                user.AccountLockedUntil = now.AddMinutes(LockoutMinutes);
            }

            user.UpdatedAt = now;
            await context.SaveChangesAsync(cancellationToken);
            await _auditLogService.WriteAsync("LOGIN_FAILED", normalizedUsername, "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidCredentials);
        }

        // Status is checked only after a correct password. A wrong password on an inactive account
        // still counts toward lockout and returns InvalidCredentials.
        if (!string.Equals(user.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticationResult.Failed(AuthenticationFailure.InactiveUser);
        }

        AuthenticatedUser authenticatedUser = ToAuthenticatedUser(user);
        if (user.TwoFactorEnabled
            && string.Equals(user.TwoFactorMethod, "TOTP", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(user.TwoFactorSecret))
        {
            // A trusted device skips the code prompt, and the stored secret is not decrypted.
            if (await _trustedDeviceService.IsCurrentDeviceTrustedAsync(user.Id, cancellationToken))
                return await CompleteLoginAsync(context, user, authenticatedUser, cancellationToken);

            // The decrypted secret is held only in memory inside the challenge, so checking the
            // code needs no database read.
            string secret = SecretProtector.Unprotect(user.TwoFactorSecret!);
            _pendingChallenge = new PendingChallenge(user.Id, secret, authenticatedUser);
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

        if (!_totpService.VerifyCode(_pendingChallenge.Secret, code, 2))
        {
            int failedUserId = _pendingChallenge.UserId;
            // A separate context records the failure and is disposed before the audit write. The
            // challenge stays in place so the user can retry, until a failure reaches the limit,
            // locks the account and drops the challenge.
            await using (BranotoDbContext failedContext = await _contextFactory.CreateDbContextAsync(cancellationToken))
            {
                User failedUser = await failedContext.Users.SingleAsync(
                    candidate => candidate.Id == failedUserId,
                    cancellationToken);
                var failedAt = _timeProvider.GetUtcNow().UtcDateTime;
                failedUser.FailedLoginAttempts += 1;
                if (failedUser.FailedLoginAttempts >= MaxFailedLoginAttempts)
                {
                    failedUser.AccountLockedUntil = failedAt.AddMinutes(LockoutMinutes);
                    _pendingChallenge = null;
                }

                failedUser.UpdatedAt = failedAt;
                await failedContext.SaveChangesAsync(cancellationToken);
            }

            await _auditLogService.WriteAsync("LOGIN_FAILED", "invalid_totp", "LOGIN_FAILED", "auth", "ERROR", cancellationToken);
            return AuthenticationResult.Failed(AuthenticationFailure.InvalidTwoFactorCode);
        }

        await using BranotoDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The user is reloaded in this context so that CompleteLoginAsync changes an entity this
        // context tracks and saves.
        User user = await context.Users.SingleAsync(
            candidate => candidate.Id == _pendingChallenge.UserId,
            cancellationToken);
        if (trustDevice)
        {
            await _trustedDeviceService.TrustCurrentDeviceAsync(user.Id, cancellationToken);
        }

        AuthenticationResult result = await CompleteLoginAsync(
            context,
            user,
            _pendingChallenge.User,
            cancellationToken);
        // The challenge is cleared only after CompleteLoginAsync returns. If that call throws, the
        // challenge remains.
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
        var currentUser = _userSession.CurrentUser
            ?? throw new InvalidOperationException("Wymagane zalogowanie.");

        // The policy check and the same-password check both run before any database access.
        PasswordPolicy.Validate(newPassword, nameof(newPassword));
        if (string.Equals(currentPassword, newPassword, StringComparison.Ordinal))
        {
            throw new ArgumentException("Nowe hasło musi różnić się od obecnego.", nameof(newPassword));
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        User user = await context.Users.SingleAsync(
            candidate => candidate.Id == currentUser.Id,
            cancellationToken);

        // A wrong current password throws without changing FailedLoginAttempts.
        if (!VerifyPassword(currentPassword, user.PasswordHash))
        {
            throw new ArgumentException("Nieprawidłowe obecne hasło.", nameof(currentPassword));
        }

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.MustChangePassword = false;
        user.FailedLoginAttempts = 0;
        user.AccountLockedUntil = null;
        user.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        // The session is signed in again with the same identity but with MustChangePassword
        // cleared, matching the value just saved.
        _userSession.SignIn(currentUser with { MustChangePassword = false });
        await _auditLogService.WriteAsync("PASSWORD_CHANGED", null, "PASSWORD_CHANGED", "auth", "SUCCESS", cancellationToken);
    }

    private async Task<AuthenticationResult> CompleteLoginAsync(
        BranotoDbContext context,
        User user,
        AuthenticatedUser authenticatedUser,
        CancellationToken cancellationToken)
    {
        // The counter reset is saved first, so a failure in the secret upgrade below cannot undo
        // it.
        user.FailedLoginAttempts = 0;
        user.AccountLockedUntil = null;
        user.LastLoginAt = _timeProvider.GetUtcNow().UtcDateTime;
        user.UpdatedAt = user.LastLoginAt.Value;
        await context.SaveChangesAsync(cancellationToken);

        // Legacy per-user secrets are protected on first successful login so
        // pre-hardening data is upgraded without an out-of-band migration.
        if (!string.IsNullOrWhiteSpace(user.TwoFactorSecret) && !SecretProtector.IsProtected(user.TwoFactorSecret))
        {
            try
            {
                user.TwoFactorSecret = SecretProtector.Protect(user.TwoFactorSecret);
                user.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
                await context.SaveChangesAsync(cancellationToken);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Leave the secret untouched rather than losing the login.
            }
        }

        _userSession.SignIn(authenticatedUser);
        await _auditLogService.WriteAsync("LOGIN_SUCCESS", null, "LOGIN_SUCCESS", "auth", "SUCCESS", cancellationToken);
        return AuthenticationResult.Success(authenticatedUser);
    }

    private static AuthenticatedUser ToAuthenticatedUser(User user)
    {
        // A blank DisplayName falls back to Username.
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

    /// <summary>
    /// Holds the user id, the decrypted TOTP secret and the identity to sign in once a code is
    /// accepted.
    /// </summary>
    private sealed record PendingChallenge(int UserId, string Secret, AuthenticatedUser User);
}
