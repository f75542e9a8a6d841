/*
 * Pairs the secret for two-factor setup with its OTP auth URI string.
 */
namespace NorlaVia.Application.Security;

public sealed record TwoFactorSetup(
    string Secret,
    string OtpAuthUri);
