/*
 * Remembers per user that this machine is trusted. Trusting creates a random token, stores only
 * its SHA-256 hash in user_trusted_devices with a 30-day expiry, and writes the token itself,
 * protected, to a local file. IsCurrentDeviceTrustedAsync reads that file back, hashes the token
 * and looks for a matching unexpired row for the user. IsCurrentDeviceTrustedAsync, ListAsync and
 * RevokeAllForUserAsync first check sqlite_master for the table, and without it they return false,
 * return an empty list or only clear the file; TrustCurrentDeviceAsync throws instead. Listing and
 * revoking compare stored hashes with the hash of the local token to tell which row belongs to
 * this machine.
 */
using System.Security.Cryptography;
using System.Text;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class TrustedDeviceService : ITrustedDeviceService
{
    private readonly IDbContextFactory<BranotoDbContext> contextFactory;
    private readonly IAppPaths appPaths;
    private readonly IUserSession userSession;
    private readonly TimeProvider timeProvider;

    public TrustedDeviceService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IAppPaths appPaths,
        IUserSession userSession,
        TimeProvider timeProvider)
    {
        this.contextFactory = contextFactory;
        this.appPaths = appPaths;
        this.userSession = userSession;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Days added to the current time to set TrustedUntil on a new row.
    /// </summary>
    public const int TrustedDays = 30;

    /// <summary>
    /// Cap on rows per user: TrustCurrentDeviceAsync trims existing rows so that after its insert
    /// at most this many remain.
    /// </summary>
    public const int MaxPerUser = 5;

    /// <summary>
    /// 900 seconds is 15 minutes, the minimum gap between LastUsedAt writes for one row.
    /// </summary>
    public const int LastUsedThrottleSeconds = 900;

    public async Task<bool> IsCurrentDeviceTrustedAsync(int userId, CancellationToken cancellationToken = default)
    {
        var token = this.ReadLocalToken();
        // A missing, unreadable or too short token counts as untrusted before any database work;
        // tokens from CreateToken are 43 characters long.
        if (string.IsNullOrEmpty(token) || token.Length < 16)
        {
            return false;
        }

        // Must produce the same form that TrustCurrentDeviceAsync stored, because only hashes are
        // persisted and matched by equality.
        var tokenHash = HashToken(token);
        var now = this.timeProvider.GetUtcNow().UtcDateTime;

        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await HasTrustedDevicesTableAsync(context, cancellationToken))
        {
            return false;
        }

        // Expired rows (TrustedUntil <= now) are skipped here but not deleted.
        var device = await context.UserTrustedDevices.FirstOrDefaultAsync(
            candidate => candidate.UserId == userId
                && candidate.TokenHash == tokenHash
                && candidate.TrustedUntil > now,
            cancellationToken);

        if (device is null)
        {
            return false;
        }

        // Pomyślne logowanie aktualizuje last_used_at, co najwyżej raz na 15 min.
        var throttleCutoff = now.AddSeconds(-LastUsedThrottleSeconds);
        // Example: LastUsedAt 10:00 and now 10:10 give a cutoff of 09:55, so nothing is written;
        // at 10:16 the cutoff is 10:01, which is after 10:00, so the row is saved.
        if (device.LastUsedAt is null || device.LastUsedAt < throttleCutoff)
        {
            device.LastUsedAt = now;
            await context.SaveChangesAsync(cancellationToken);
        }

        return true;
    }

    public async Task TrustCurrentDeviceAsync(int userId, CancellationToken cancellationToken = default)
    {
        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);

        if (!await HasTrustedDevicesTableAsync(context, cancellationToken))
        {
            throw new InvalidOperationException("Tabela user_trusted_devices nie istnieje w bazie.");
        }

        var now = this.timeProvider.GetUtcNow().UtcDateTime;

        // Limit MaxPerUser urządzeń — usuń najstarsze.
        var allForUser = await context.UserTrustedDevices
            .Where(device => device.UserId == userId)
            .OrderBy(device => device.TrustedUntil)
            .Select(device => device.Id)
            .ToListAsync(cancellationToken);

        // Rows are ordered by TrustedUntil ascending, so the earliest-expiring ones go first; the
        // +1 leaves room for the insert below. Example: 5 rows give toDelete 1, leaving 4 plus the
        // new one; 3 rows give -1 and nothing is removed.
        var toDelete = allForUser.Count - MaxPerUser + 1;
        if (toDelete > 0)
        {
            var removeIds = allForUser.Take(toDelete).ToList();
            // ExecuteDeleteAsync runs straight against the database, separately from the
            // SaveChangesAsync below.
            await context.UserTrustedDevices
                .Where(device => removeIds.Contains(device.Id))
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Only the hash goes into the row; the plain token is kept for the local file.
        var token = CreateToken();
        context.UserTrustedDevices.Add(new UserTrustedDevice
        {
            UserId = userId,
            TokenHash = HashToken(token),
            TrustedUntil = now.AddDays(TrustedDays),
            CreatedAt = now
        });

        await context.SaveChangesAsync(cancellationToken);

        // Reached only after SaveChangesAsync succeeds, so a failed save writes no local token;
        // any earlier token file on this machine is overwritten.
        this.WriteLocalToken(token);
    }

    /// <summary>
    /// Touches only the local file; the database row stays and expires on its own. The work is
    /// synchronous, so a completed task is returned.
    /// </summary>
    public Task ClearCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (File.Exists(this.appPaths.TrustedDeviceTokenPath))
        {
            File.Delete(this.appPaths.TrustedDeviceTokenPath);
        }

        return Task.CompletedTask;
    }

    public async Task RevokeAllForUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);

        // Without the table only the local token is cleared.
        if (!await HasTrustedDevicesTableAsync(context, cancellationToken))
        {
            await this.ClearCurrentDeviceAsync(cancellationToken);
            return;
        }

        // Deletes every row of userId, other machines included, and then drops this machine's
        // local token whatever user it was issued for.
        await context.UserTrustedDevices
            .Where(device => device.UserId == userId)
            .ExecuteDeleteAsync(cancellationToken);

        await this.ClearCurrentDeviceAsync(cancellationToken);
    }

    // Bez tabeli ⇒ pusta lista; wygasłe wpisy (TrustedUntil <= now) są pomijane.
    public async Task<IReadOnlyList<TrustedDeviceInfo>> ListAsync(CancellationToken cancellationToken = default)
    {
        var currentUser = this.userSession.CurrentUser
            ?? throw new InvalidOperationException("Brak sesji użytkownika.");

        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);

        if (!await HasTrustedDevicesTableAsync(context, cancellationToken))
        {
            return Array.Empty<TrustedDeviceInfo>();
        }

        var now = this.timeProvider.GetUtcNow().UtcDateTime;
        // Without a local token an empty string is hashed in its place; the result feeds only the
        // current-device flag below.
        var currentHash = HashToken(this.ReadLocalToken() ?? string.Empty);

        var entities = await context.UserTrustedDevices
            .AsNoTracking()
            .Where(device => device.UserId == currentUser.Id && device.TrustedUntil > now)
            .OrderByDescending(device => device.CreatedAt)
            .ToListAsync(cancellationToken);

        // The last argument marks the row whose hash matches this machine's token; the comparison
        // ignores case.
        return entities.Select(device => new TrustedDeviceInfo(
                device.Id,
                device.TrustedUntil,
                device.CreatedAt,
                device.LastUsedAt,
                string.Equals(device.TokenHash, currentHash, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Unlike the other database methods there is no table check; a row of another user is not
    /// found, and the call then returns without doing anything.
    /// </summary>
    public async Task RevokeAsync(int deviceId, CancellationToken cancellationToken = default)
    {
        var currentUser = this.userSession.CurrentUser
            ?? throw new InvalidOperationException("Brak sesji użytkownika.");

        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);

        var device = await context.UserTrustedDevices.FirstOrDefaultAsync(
            candidate => candidate.Id == deviceId && candidate.UserId == currentUser.Id,
            cancellationToken);

        if (device is null)
        {
            return;
        }

        // Worked out before removal; when the revoked row is this machine's, the local token is
        // cleared as well so it is not presented again.
        var wasCurrent = string.Equals(
            device.TokenHash, HashToken(this.ReadLocalToken() ?? string.Empty), StringComparison.OrdinalIgnoreCase);

        context.UserTrustedDevices.Remove(device);
        await context.SaveChangesAsync(cancellationToken);

        if (wasCurrent)
        {
            await this.ClearCurrentDeviceAsync(cancellationToken);
        }
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, returned as 64 lowercase hex characters; the same token always
    /// gives the same hash, so lookups can match by equality.
    /// </summary>
    private static string HashToken(string token)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
    }

    private static string CreateToken()
    {
        // 32 random bytes written as URL-safe base64 without padding, which is 43 characters.
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Returns null for a missing file, empty content, or a read or unprotect failing with one of
    /// the caught exception types, so a damaged file counts as untrusted.
    /// </summary>
    private string? ReadLocalToken()
    {
        if (!File.Exists(this.appPaths.TrustedDeviceTokenPath))
        {
            return null;
        }

        try
        {
            var encoded = File.ReadAllText(this.appPaths.TrustedDeviceTokenPath).Trim();
            if (encoded.Length == 0)
            {
                return null;
            }

            return SecretProtector.Unprotect(encoded);
        }
        catch (Exception exception) when (
            exception is CryptographicException
            or FormatException
            or IOException)
        {
            return null;
        }
    }

    private void WriteLocalToken(string token)
    {
        // Creates the parent directory first; each write replaces the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(this.appPaths.TrustedDeviceTokenPath)!);
        var protectedToken = SecretProtector.Protect(token);
        File.WriteAllText(this.appPaths.TrustedDeviceTokenPath, protectedToken);
    }

    /// <summary>
    /// Asks SQLite's catalog directly through the context's own connection, opening it if it is
    /// closed; ExecuteScalarAsync gives null when no row matches, which means the table is absent.
    /// </summary>
    private static async Task<bool> HasTrustedDevicesTableAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        var connection = context.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        if (command.Connection!.State != System.Data.ConnectionState.Open)
        {
            await command.Connection.OpenAsync(cancellationToken);
        }

        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='user_trusted_devices' LIMIT 1";
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is not null;
    }
}
