/*
 * Settings from the Branoto section: an optional data directory, relative file paths, and feature
 * flags for two-factor, licensing, onboarding and database backup.
 */
namespace NorlaVia.Application.Configuration;

public sealed class BranotoOptions
{
    public const string SectionName = "Branoto";

    public string? DataDirectory { get; init; }
    /// <summary>
    /// Path.Combine inserts the separator of the running platform, so these defaults differ between
    /// Windows and Unix.
    /// </summary>
    public string DatabaseRelativePath { get; init; } = Path.Combine("database", "branoto.sqlite");
    public string AlphaDatabaseRelativePath { get; init; } = Path.Combine("database", "alpha_research.sqlite");
    public string LicenseRelativePath { get; init; } = Path.Combine("storage", "app", "license", "license.json");
    /// <summary>
    /// This defaults to false, while the other three flags default to true.
    /// </summary>
    public bool TwoFactorRequired { get; init; }
    public bool EnforceLicense { get; init; } = true;
    public bool OnboardingEnforce { get; init; } = true;
    public bool AdminDbBackupEnabled { get; init; } = true;
    public string EnvironmentName { get; init; } = "Production";
}
