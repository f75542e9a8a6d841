/*
 * One license expiry reminder: threshold, days left, expiry time and license identity.
 */
namespace NorlaVia.Application.Security;

public sealed record LicenseExpiryReminder(
    int DaysBefore,
    int DaysRemaining,
    DateTimeOffset ExpiresAt,
    string LicenseId,
    string Sku,
    string Message);
