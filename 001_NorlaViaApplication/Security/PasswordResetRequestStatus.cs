namespace NorlaVia.Application.Security;

/// <summary>
/// Outcome of a password reset request. UI translates this into a user-facing message.
/// </summary>
public enum PasswordResetRequestStatus
{
    /// <summary>Code was sent.</summary>
    Accepted = 0,

    /// <summary>Too many requests in the rate-limit window.</summary>
    RateLimited = 1,

    /// <summary>
    /// The code could not be sent.
    /// </summary>
    MailUnavailable = 2
}
