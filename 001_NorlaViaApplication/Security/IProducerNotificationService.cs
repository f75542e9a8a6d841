namespace NorlaVia.Application.Security;

/// <summary>
/// Producer-facing e-mails sent by the desktop client on behalf of the logged-in user:
/// account activation, license renewal requests, password reset codes.
/// </summary>
public interface IProducerNotificationService
{
    /// <summary>
    /// Producer back office uses this to verify the buyer (licence ID, regulamin acceptance
    /// timestamp). Returns <c>true</c> when the producer API acknowledged the request.
    /// </summary>
    Task<bool> SendRegistrationNotificationAsync(
        string customerEmail,
        string regulaminVersion,
        string licenseId,
        DateTimeOffset acceptedAt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Producer inbox receives the licence ID, SKU, expiry, and the requesting user's address.
    /// </summary>
    Task<bool> SendLicenseRenewalRequestAsync(
        string customerEmail,
        string licenseId,
        string sku,
        DateTimeOffset? expiresAt,
        string instanceId,
        DateTimeOffset requestedAt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the producer backend to deliver a password reset code to
    /// <paramref name="toEmail"/>, valid for <paramref name="validMinutes"/> minutes.
    /// </summary>
    Task<bool> SendPasswordResetCodeAsync(
        string toEmail,
        string code,
        int validMinutes,
        CancellationToken cancellationToken = default);
}
