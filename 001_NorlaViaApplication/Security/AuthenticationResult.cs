/*
 * Describes a login outcome; the factories keep the success flag, user and failure reason
 * consistent with each other.
 */
namespace NorlaVia.Application.Security;

public sealed record AuthenticationResult(
    bool IsSuccessful,
    AuthenticatedUser? User,
    AuthenticationFailure Failure,
    bool RequiresTwoFactor = false)
{
    public static AuthenticationResult Success(AuthenticatedUser user)
        => new(true, user, AuthenticationFailure.None);

    public static AuthenticationResult Failed(AuthenticationFailure failure)
        => new(false, null, failure, false);

    /// <summary>
    /// A challenge counts as unsuccessful but still carries the user, for the second-factor step.
    /// </summary>
    public static AuthenticationResult ChallengeTwoFactor(AuthenticatedUser user)
        => new(false, user, AuthenticationFailure.RequiresTwoFactor, true);
}
