/*
 * Requests a password reset for an email, then confirms it with that email, a code and the new
 * password.
 */
namespace NorlaVia.Application.Security;

public interface IPasswordResetService
{
    Task<PasswordResetRequestResult> RequestResetAsync(string email, CancellationToken cancellationToken = default);

    Task ConfirmResetAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default);
}
