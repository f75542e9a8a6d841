/*
 * Reports whether a license activation succeeded, with a message and the resulting status.
 */
namespace NorlaVia.Application.Security;

public sealed record LicenseActivationResult(
    bool Success,
    string Message,
    LicenseStatus Status);
