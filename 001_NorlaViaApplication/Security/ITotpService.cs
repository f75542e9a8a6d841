/*
 * Contract for TOTP work: create or normalize a secret, generate and verify codes, and build an
 * otpauth setup URI.
 */
namespace NorlaVia.Application.Security;

public interface ITotpService
{
    string NormalizeSecret(string secret);
    string GenerateSecret(int byteLength = 20);
    string GenerateCode(string secret, DateTimeOffset? utcNow = null);
    /// <summary>
    /// timeWindow defaults to 2, and utcNow lets callers pin the clock.
    /// </summary>
    bool VerifyCode(string secret, string code, int timeWindow = 2, DateTimeOffset? utcNow = null);
    string BuildOtpAuthUri(string secret, string accountName, string issuer = "NorlaVia");
}
