/*
 * Immutable record grouping a user's identity, role, status and two security flags.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public sealed record AuthenticatedUser(
    int Id,
    string Username,
    string DisplayName,
    string Role,
    string Status,
    bool MustChangePassword,
    bool TwoFactorEnabled);
