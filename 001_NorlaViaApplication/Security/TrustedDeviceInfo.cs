/*
 * One trusted device entry with its expiry and last use, and whether it is the current device.
 */
namespace NorlaVia.Application.Security;

public sealed record TrustedDeviceInfo(
    int Id,
    DateTime TrustedUntil,
    DateTime CreatedAt,
    DateTime? LastUsedAt,
    bool IsCurrent);
