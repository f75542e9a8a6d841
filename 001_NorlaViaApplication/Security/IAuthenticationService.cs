/*
 * Signs in with a username and password, checks a two-factor code with an option to trust the
 * device, or cancels the pending challenge. It also changes the signed-in user's own password.
 */
namespace NorlaVia.Application.Security;

public interface IAuthenticationService
{
    Task<AuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default);

    Task<AuthenticationResult> VerifyTwoFactorAsync(
        string code,
        bool trustDevice,
        CancellationToken cancellationToken = default);

    Task ChangeOwnPasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default);

    void CancelTwoFactorChallenge();
}
