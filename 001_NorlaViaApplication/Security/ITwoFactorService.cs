namespace NorlaVia.Application.Security;

/// <summary>
/// Per-user TOTP lifecycle: enrolment (BeginSetupAsync → ConfirmSetupAsync),
/// disabling (DisableAsync with password proof), and a check whether it is enabled.
/// </summary>
public interface ITwoFactorService
{
    /// <summary>
    /// No method takes a user id, so the target user is supplied outside these calls, not per call.
    /// </summary>
    Task<TwoFactorSetup> BeginSetupAsync(CancellationToken cancellationToken = default);
    Task ConfirmSetupAsync(string code, CancellationToken cancellationToken = default);
    Task DisableAsync(string password, CancellationToken cancellationToken = default);
    Task<bool> IsEnabledAsync(CancellationToken cancellationToken = default);
}
