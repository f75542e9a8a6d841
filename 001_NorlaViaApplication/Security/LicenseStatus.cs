/*
 * License state with validity, enforcement, reason, user and org limits, and modules; the identity
 * fields and expiry may be null.
 */
namespace NorlaVia.Application.Security;

public sealed record LicenseStatus(
    bool IsValid,
    bool IsEnforced,
    string Reason,
    string? LicenseId,
    string? Sku,
    int MaxUsers,
    int MaxOrgs,
    DateTimeOffset? ExpiresAt,
    IReadOnlyCollection<string> ExplicitModules,
    string? InstanceId = null);
