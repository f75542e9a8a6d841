/*
 * One acceptance entry: version, time, license id, content hash and captured text.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public sealed record EulaAcceptanceRecord(
    string Version,
    DateTimeOffset AcceptedAt,
    string LicenseId,
    string ContentSha256,
    string ContentSnapshot);
