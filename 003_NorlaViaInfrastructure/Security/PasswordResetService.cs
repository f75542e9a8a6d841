/*
 * Handles password reset by emailed six-digit code in two calls. RequestResetAsync stores only the
 * SHA-256 hash of a fresh code on the user's single reset-token row and sends the plain code by
 * notification. ConfirmResetAsync later checks a submitted code against that hash before it
 * replaces the password. The token row is the only state shared between the two calls: it carries
 * the hash, expiry, wrong-code attempts and a per-user request window. Each step writes an audit
 * entry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class PasswordResetService : IPasswordResetService
{
    /// <summary>
    /// Shared by GenerateCode's "D6" format and ConfirmResetAsync's length check, so changing it
    /// alone makes every generated code fail validation.
    /// </summary>
    public const int CodeLength = 6;
    public const int CodeTtlMinutes = 15;
    public const int MaxRequestsPerWindow = 3;
    public const int RequestWindowMinutes = 15;
    public const int MaxCodeAttempts = 5;

    private readonly IDbContextFactory<BranotoDbContext> contextFactory;
    private readonly IProducerNotificationService notificationService;
    private readonly ITrustedDeviceService trustedDeviceService;
    private readonly IAuditLogService auditLogService;
    private readonly TimeProvider timeProvider;

    public PasswordResetService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IProducerNotificationService notificationService,
        ITrustedDeviceService trustedDeviceService,
        IAuditLogService auditLogService,
        TimeProvider timeProvider)
    {
        this.contextFactory = contextFactory;
        this.notificationService = notificationService;
        this.trustedDeviceService = trustedDeviceService;
        this.auditLogService = auditLogService;
        this.timeProvider = timeProvider;
    }

    public async Task<PasswordResetRequestResult> RequestResetAsync(string email, CancellationToken cancellationToken = default)
    {
        // Trimming and lower-casing must match how Username is stored, since the lookup below
        // compares with ==.
        var normalizedEmail = NormalizeEmail(email);
        if (normalizedEmail.Length == 0)
        {
            // Blank input, an unknown or inactive user and a sent code all return Accepted, so the
            // caller's result does not reveal whether the account exists.
            return PasswordResetRequestResult.Accepted();
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        await PasswordResetSchema.EnsureAsync(context, cancellationToken);
        var user = await context.Users
            .SingleOrDefaultAsync(candidate => candidate.Username == normalizedEmail && candidate.Status == "ACTIVE", cancellationToken);
        if (user is null)
        {
            await auditLogService.WriteAsync(
                "PASSWORD_RESET_REQUESTED",
                normalizedEmail,
                "PASSWORD_RESET_REQUESTED",
                "auth",
                "SUCCESS",
                cancellationToken);
            return PasswordResetRequestResult.Accepted();
        }

        var now = timeProvider.GetUtcNow().UtcDateTime;
        var token = await context.PasswordResetTokens.SingleOrDefaultAsync(candidate => candidate.UserId == user.Id, cancellationToken);
        // Limits each user to 3 requests per 15 minutes. With requests at minutes 0, 5 and 10 the
        // count reaches 3, so a fourth at minute 12 is rejected. The rejected call leaves the row
        // untouched, so the window still began at minute 0.
        if (token is not null && now - token.WindowStartedAt < TimeSpan.FromMinutes(RequestWindowMinutes) && token.RequestCount >= MaxRequestsPerWindow)
        {
            await auditLogService.WriteAsync(
                "PASSWORD_RESET_REQUESTED",
                normalizedEmail,
                "PASSWORD_RESET_REQUESTED",
                "auth",
                "ERROR",
                cancellationToken);
            return PasswordResetRequestResult.RateLimited();
        }

        var code = GenerateCode();
        var codeHash = HashCode(code);
        // The reset test (>= 15 minutes) is the exact negation of the < test above. A request at
        // minute 16 therefore starts a new window with count 1 instead of adding to the old one.
        var windowStartedAt = token is null || now - token.WindowStartedAt >= TimeSpan.FromMinutes(RequestWindowMinutes)
            ? now
            : token.WindowStartedAt;
        var requestCount = token is null || now - token.WindowStartedAt >= TimeSpan.FromMinutes(RequestWindowMinutes)
            ? 1
            : token.RequestCount + 1;

        if (token is null)
        {
            token = new PasswordResetToken
            {
                UserId = user.Id,
                CodeHash = codeHash,
                ExpiresAt = now.AddMinutes(CodeTtlMinutes),
                AttemptCount = 0,
                RequestCount = requestCount,
                WindowStartedAt = windowStartedAt,
                RequestedAt = now,
                ConsumedAt = null
            };
            context.PasswordResetTokens.Add(token);
        }
        else
        {
            // Reissuing replaces the hash and clears AttemptCount and ConsumedAt. Any earlier code
            // stops matching, and a token locked by failed attempts becomes usable again.
            token.CodeHash = codeHash;
            token.ExpiresAt = now.AddMinutes(CodeTtlMinutes);
            token.AttemptCount = 0;
            token.RequestCount = requestCount;
            token.WindowStartedAt = windowStartedAt;
            token.RequestedAt = now;
            token.ConsumedAt = null;
        }

        // The token is saved before the code is sent. If sending fails, the new hash and the
        // higher request count stay stored, so failed sends still count toward the limit.
        await context.SaveChangesAsync(cancellationToken);

        var notificationSent = await notificationService.SendPasswordResetCodeAsync(normalizedEmail, code, CodeTtlMinutes, cancellationToken);
        if (!notificationSent)
        {
            await auditLogService.WriteAsync(
                "PASSWORD_RESET_REQUESTED",
                normalizedEmail,
                "PASSWORD_RESET_REQUESTED",
                "auth",
                "ERROR",
                cancellationToken);
            return PasswordResetRequestResult.MailUnavailable();
        }

        await auditLogService.WriteAsync(
            "PASSWORD_RESET_REQUESTED",
            normalizedEmail,
            "PASSWORD_RESET_REQUESTED",
            "auth",
            "SUCCESS",
            cancellationToken);
        return PasswordResetRequestResult.Accepted();
    }

    public async Task ConfirmResetAsync(
        string email,
        string code,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        // Runs before input is normalized or the database is opened.
        PasswordPolicy.Validate(newPassword, nameof(newPassword));

        var normalizedEmail = NormalizeEmail(email);
        var normalizedCode = (code ?? string.Empty).Trim();
        // Rejects malformed codes such as "12a456" or a 5-digit value without a database lookup or
        // an audit entry.
        if (normalizedEmail.Length == 0 || normalizedCode.Length != CodeLength || !normalizedCode.All(char.IsDigit))
        {
            throw new ArgumentException("Nieprawidłowy kod weryfikacyjny.");
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        await PasswordResetSchema.EnsureAsync(context, cancellationToken);
        var user = await context.Users
            .SingleOrDefaultAsync(candidate => candidate.Username == normalizedEmail && candidate.Status == "ACTIVE", cancellationToken);
        if (user is null)
        {
            await WriteFailedConfirmAsync(normalizedEmail, cancellationToken);
            throw new ArgumentException("Nieprawidłowy kod weryfikacyjny lub wygasła sesja odzyskiwania.");
        }

        var token = await context.PasswordResetTokens.SingleOrDefaultAsync(candidate => candidate.UserId == user.Id, cancellationToken);
        var now = timeProvider.GetUtcNow().UtcDateTime;
        // A consumed token covers both a completed reset and one locked after too many wrong
        // codes, so both give the same error as an expired code.
        if (token is null || token.ConsumedAt is not null || token.ExpiresAt <= now)
        {
            await WriteFailedConfirmAsync(normalizedEmail, cancellationToken);
            throw new ArgumentException("Nieprawidłowy kod weryfikacyjny lub wygasła sesja odzyskiwania.");
        }

        if (!FixedTimeEquals(token.CodeHash, HashCode(normalizedCode)))
        {
            // The attempt counter persists across calls. On the 5th wrong code ConsumedAt is set,
            // so later tries, even with the right code, fail at the check above until a new
            // request.
            token.AttemptCount += 1;
            if (token.AttemptCount >= MaxCodeAttempts)
            {
                token.ConsumedAt = now;
            }

            await context.SaveChangesAsync(cancellationToken);
            await WriteFailedConfirmAsync(normalizedEmail, cancellationToken);
            throw new ArgumentException(token.AttemptCount >= MaxCodeAttempts ? "Przekroczono limit prób. Poproś o nowy kod." : "Nieprawidłowy kod weryfikacyjny.");
        }

        // BCrypt generates its own salt here. Clearing the lockout fields lets the user sign in at
        // once with the new password.
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.MustChangePassword = false;
        user.FailedLoginAttempts = 0;
        user.AccountLockedUntil = null;
        user.UpdatedAt = now;
        // Consuming the token in the same save as the password change makes the code single-use.
        token.ConsumedAt = now;
        token.AttemptCount = 0;
        await context.SaveChangesAsync(cancellationToken);

        // Trusted devices are revoked only after the new password is committed, so a failed save
        // leaves them in place.
        await trustedDeviceService.RevokeAllForUserAsync(user.Id, cancellationToken);
        await auditLogService.WriteAsync(
            "PASSWORD_RESET_COMPLETED",
            normalizedEmail,
            "PASSWORD_RESET_COMPLETED",
            "auth",
            "SUCCESS",
            cancellationToken);
    }

    private Task WriteFailedConfirmAsync(string email, CancellationToken cancellationToken)
    {
        return auditLogService.WriteAsync(
            "PASSWORD_RESET_FAILED",
            email,
            "PASSWORD_RESET_FAILED",
            "auth",
            "ERROR",
            cancellationToken);
    }

    private static string NormalizeEmail(string email)
    {
        return (email ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string GenerateCode()
    {
        // The upper bound is exclusive, giving 0 to 999999. "D6" pads with zeros, so 42 becomes
        // "000042" and every code has exactly six digits.
        return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
    }

    private static string HashCode(string code)
    {
        // Produces 64 lowercase hex characters. The stored hash and the comparison in
        // ConfirmResetAsync both come from this method, so the hex casing must stay the same in
        // both.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code))).ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        // Lengths are compared first. Equal-length inputs are then compared in time that does not
        // depend on where the bytes first differ.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
