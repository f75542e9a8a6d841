/*
 * Defines the data shapes for an update package: a manifest read from JSON under snake_case keys,
 * the result of inspecting a package file, the inputs for running an update, and a timed record of
 * each update step.
 */
using System.Text.Json.Serialization;

namespace NorlaVia.Application.Updates;

public sealed class UpdateManifest
{
    [JsonPropertyName("package_format_version")]
    public int PackageFormatVersion { get; init; }

    [JsonPropertyName("from_version")]
    public required string FromVersion { get; init; }

    [JsonPropertyName("to_version")]
    public required string ToVersion { get; init; }

    [JsonPropertyName("release_channel")]
    public required string ReleaseChannel { get; init; }

    [JsonPropertyName("min_supported_from_version")]
    public string? MinimumSupportedFromVersion { get; init; }

    [JsonPropertyName("database_schema_version")]
    public int DatabaseSchemaVersion { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotesPath { get; init; }

    [JsonPropertyName("migrations")]
    public IReadOnlyList<string> Migrations { get; init; } = Array.Empty<string>();

    [JsonPropertyName("deleted_files")]
    public IReadOnlyList<string> DeletedFiles { get; init; } = Array.Empty<string>();
}

public sealed record UpdatePackageInspection(
    bool IsValid,
    string PackagePath,
    string PackageSha256,
    long SizeBytes,
    UpdateManifest? Manifest,
    IReadOnlyCollection<string> Errors,
    IReadOnlyCollection<string> Warnings);

public sealed record UpdateExecutionRequest(
    string PackagePath,
    string ApplicationDirectory,
    string DatabasePath,
    string ExpectedFromVersion,
    int ApplicationProcessId,
    bool DryRun,
    bool AutomaticRollback);

public sealed record UpdateStepResult(
    string Step,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool Successful,
    string Message);
