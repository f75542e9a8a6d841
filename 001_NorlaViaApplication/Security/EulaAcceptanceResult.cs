/*
 * Outcome record pairing a success flag and message with EULA and license status.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public sealed record EulaAcceptanceResult(
    bool Success,
    string Message,
    EulaStatus Status,
    LicenseStatus License);
