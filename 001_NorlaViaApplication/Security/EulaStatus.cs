/*
 * Bundled EULA info, stored state, a required flag, and nullable accepted version and time.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public sealed record EulaStatus(
    BundledEulaInfo Bundled,
    EulaAcceptanceState State,
    bool AcceptanceRequired,
    string? AcceptedVersion,
    DateTimeOffset? AcceptedAt);
