/*
 * Settings from the Updates section for update checks: current version, release channel, feed
 * location and timeout, updater path, and signature checking with an Ed25519 public key.
 */
namespace NorlaVia.Application.Configuration;

public sealed class UpdateOptions
{
    public const string SectionName = "Updates";

    public string CurrentVersion { get; init; } = "0.1.0";

    public string ReleaseChannel { get; init; } = "development";
    public string? FeedUrl { get; init; }
    public bool RequireSignature { get; init; } = true;
    /// <summary>
    /// Empty by default, even though RequireSignature defaults to true.
    /// </summary>
    public string Ed25519PublicKey { get; init; } = string.Empty;
    public string? UpdaterExecutablePath { get; init; }
    public bool CheckOnStartup { get; init; } = true;
    public int FeedTimeoutSeconds { get; init; } = 30;
}
