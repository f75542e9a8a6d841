/*
 * Manages TOTP two-factor state for the signed-in user. BeginSetupAsync creates and normalizes a
 * secret, keeps it only in an instance field and returns it with an otpauth URI. ConfirmSetupAsync
 * must follow on the same instance: it checks a code against that pending secret, then stores the
 * secret protected and enables 2FA. DisableAsync requires the account password and sets the method
 * back to "EMAIL". Both writes sign the session user in again with the new flag, so the session
 * matches the database.
 */
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class TwoFactorService : ITwoFactorService
{
    private readonly IDbContextFactory<BranotoDbContext> contextFactory;
    private readonly IUserSession userSession;
    private readonly ITotpService totpService;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Secret held between BeginSetupAsync and ConfirmSetupAsync; a new BeginSetupAsync replaces
    /// it, and confirm or disable clears it.
    /// </summary>
    private string? _pendingSetupSecret;

    public TwoFactorService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        ITotpService totpService,
        TimeProvider timeProvider)
    {
        this.contextFactory = contextFactory;
        this.userSession = userSession;
        this.totpService = totpService;
        this.timeProvider = timeProvider;
    }

    public async Task<TwoFactorSetup> BeginSetupAsync(CancellationToken cancellationToken = default)
    {
        var user = this.RequireUser();
        var secret = this.totpService.GenerateSecret();
        this._pendingSetupSecret = this.totpService.NormalizeSecret(secret);
        var uri = this.totpService.BuildOtpAuthUri(this._pendingSetupSecret, user.Username);
        await Task.CompletedTask; // Required for async signature consistency.
        cancellationToken.ThrowIfCancellationRequested();
        return new TwoFactorSetup(this._pendingSetupSecret, uri);
    }

    public async Task ConfirmSetupAsync(string code, CancellationToken cancellationToken = default)
    {
        var user = this.RequireUser();
        // Without a prior BeginSetupAsync on this instance there is no secret to check the code
        // against.
        var secret = this._pendingSetupSecret ?? throw new InvalidOperationException("Najpierw rozpocznij konfigurację TOTP.");
        if (!this.totpService.VerifyCode(secret, code))
        {
            throw new ArgumentException("Nieprawidłowy kod TOTP.", nameof(code));
        }

        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);
        // SingleAsync throws when no row has the session user's id.
        var entity = await context.Users.SingleAsync(candidate => candidate.Id == user.Id, cancellationToken);
        entity.TwoFactorEnabled = true;
        entity.TwoFactorMethod = "TOTP";
        // The secret reaches the database only in protected form.
        entity.TwoFactorSecret = SecretProtector.Protect(this.totpService.NormalizeSecret(secret));
        entity.UpdatedAt = this.timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        this._pendingSetupSecret = null;
        // The record `with` copy keeps every session field except the changed flag.
        this.userSession.SignIn(user with { TwoFactorEnabled = true });
    }

    public async Task DisableAsync(string password, CancellationToken cancellationToken = default)
    {
        var user = this.RequireUser();

        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.Users.SingleAsync(candidate => candidate.Id == user.Id, cancellationToken);
        // The password is checked before any field changes, so a wrong password leaves the row
        // untouched.
        if (!VerifyPassword(password, entity.PasswordHash))
        {
            throw new ArgumentException("Nieprawidłowe hasło.", nameof(password));
        }

        entity.TwoFactorEnabled = false;
        entity.TwoFactorMethod = "EMAIL";
        entity.TwoFactorSecret = null;
        entity.UpdatedAt = this.timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        this._pendingSetupSecret = null;
        this.userSession.SignIn(user with { TwoFactorEnabled = false });
    }

    public async Task<bool> IsEnabledAsync(CancellationToken cancellationToken = default)
    {
        var user = this.RequireUser();
        await using var context = await this.contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.Users
            .AsNoTracking()
            .Where(candidate => candidate.Id == user.Id)
            .Select(candidate => candidate.TwoFactorEnabled)
            .SingleAsync(cancellationToken);
    }

    private AuthenticatedUser RequireUser()
    {
        return this.userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
    }

    /// <summary>
    /// A hash BCrypt cannot parse counts as a wrong password instead of surfacing an exception.
    /// </summary>
    private static bool VerifyPassword(string password, string passwordHash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, passwordHash);
        }
        catch (BCrypt.Net.SaltParseException)
        {
            return false;
        }
    }
}
