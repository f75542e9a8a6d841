/*
 * Shapes of a JSON update feed, mapped to snake_case names through System.Text.Json attributes. A
 * channel document lists upgrade packages, each going from one version to another with a file, a
 * SHA-256 hex string and a size. An offer record bundles a chosen package with its resolved URIs.
 */
using System.Text.Json.Serialization;

namespace NorlaVia.Application.Updates;

public sealed class UpdateFeedDocument
{
    [JsonPropertyName("channel")]
    public required string Channel { get; init; }

    [JsonPropertyName("latest_version")]
    public required string LatestVersion { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a feed with no "packages" property yields no candidates rather
    /// than null.
    /// </summary>
    [JsonPropertyName("packages")]
    public IReadOnlyList<UpdateFeedPackageEntry> Packages { get; init; } = Array.Empty<UpdateFeedPackageEntry>();
}

public sealed class UpdateFeedPackageEntry
{
    [JsonPropertyName("from_version")]
    public required string FromVersion { get; init; }

    [JsonPropertyName("to_version")]
    public required string ToVersion { get; init; }

    [JsonPropertyName("file")]
    public required string File { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    /// <summary>
    /// Optional, unlike the other fields, so it stays 0 when the feed omits it.
    /// </summary>
    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }
}

public sealed record UpdateFeedPackageOffer(
    UpdateFeedDocument Feed,
    UpdateFeedPackageEntry Package,
    Uri PackageUri,
    Uri ChannelBaseUri);
