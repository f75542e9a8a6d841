using Microsoft.Extensions.Options;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Configuration;
using NorlaVia.Infrastructure.Security;

namespace NorlaVia.Infrastructure.Foundation;

/// <summary>Ścieżki plików programu pod <c>Branoto:DataDirectory</c> (domyślnie %LOCALAPPDATA%\NorlaVia).</summary>
internal sealed class AppPaths : IAppPaths
{
    public AppPaths(IOptions<BranotoOptions> options)
    {
        var value = options.Value;
        // A blank setting falls back to LocalApplicationData\NorlaVia. GetFullPath resolves a
        // relative setting against the current working directory.
        DataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(value.DataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaVia")
            : value.DataDirectory);
        // Path.Combine returns the second part unchanged if it is rooted, so an absolute
        // relative-path setting leaves DataDirectory.
        DatabasePath = Path.Combine(DataDirectory, value.DatabaseRelativePath);
        AlphaDatabasePath = Path.Combine(DataDirectory, value.AlphaDatabaseRelativePath);
        LicensePath = Path.Combine(DataDirectory, value.LicenseRelativePath);
        // The instance id and renewal request are kept beside the license file, wherever that is
        // configured.
        var licenseDirectory = Path.GetDirectoryName(LicensePath)!;
        EulaAcceptancesPath = Path.Combine(DataDirectory, EulaAcceptanceWriter.AcceptancesRelativePath);
        InstanceIdPath = Path.Combine(licenseDirectory, "instance-id");
        LicenseRenewalRequestPath = Path.Combine(licenseDirectory, "renewal-request.json");
        // The bundled EULA is read from the install directory, not from the data directory.
        BundledEulaDirectory = Path.Combine(AppContext.BaseDirectory, "regulamin");
        LogDirectory = Path.Combine(DataDirectory, "logs");
        UpdatesDirectory = Path.Combine(DataDirectory, "updates");
        DbBackupsDirectory = Path.Combine(DataDirectory, "backups");
        LastBackupMetadataPath = Path.Combine(DbBackupsDirectory, "last-backup.json");
        TrustedDeviceTokenPath = Path.Combine(DataDirectory, "trusted-device.token");
        SavedLoginCredentialsPath = Path.Combine(DataDirectory, "saved-login.dat");
    }

    public string DataDirectory { get; }
    public string DatabasePath { get; }
    public string AlphaDatabasePath { get; }
    public string LicensePath { get; }
    public string EulaAcceptancesPath { get; }
    public string InstanceIdPath { get; }
    public string LicenseRenewalRequestPath { get; }
    public string BundledEulaDirectory { get; }
    public string LogDirectory { get; }
    public string UpdatesDirectory { get; }
    public string DbBackupsDirectory { get; }
    public string LastBackupMetadataPath { get; }
    public string TrustedDeviceTokenPath { get; }
    public string SavedLoginCredentialsPath { get; }
}
