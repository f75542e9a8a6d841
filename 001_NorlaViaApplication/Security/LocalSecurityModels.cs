/*
 * Immutable records pairing a bundled EULA's metadata with its text, and an authenticated user
 * with an account membership.
 */
namespace NorlaVia.Application.Security;

public sealed record BundledEulaInfo(
    string Version,
    string EffectiveDate,
    string Title,
    string FileName,
    string Content);

public sealed record AuthorizedEditor(
    AuthenticatedUser User,
    AccountMembership Membership);
