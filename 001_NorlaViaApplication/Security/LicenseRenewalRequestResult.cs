/*
 * Outcome of a license renewal request, with optional last and next-allowed times.
 */
namespace NorlaVia.Application.Security;

public sealed record LicenseRenewalRequestResult(
    bool Success,
    string Message,
    DateTimeOffset? LastRequestedAt,
    DateTimeOffset? NextAllowedAt);
