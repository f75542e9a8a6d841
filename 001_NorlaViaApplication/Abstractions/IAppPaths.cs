/*
 * Exposes as read-only strings the file and directory locations the application uses: data, main
 * and alpha databases, license, EULA, logs, updates, backups and saved credentials.
 */
namespace NorlaVia.Application.Abstractions;

public interface IAppPaths
{
    string DataDirectory { get; }
    string DatabasePath { get; }
    string AlphaDatabasePath { get; }
    string LicensePath { get; }
    string EulaAcceptancesPath { get; }
    string InstanceIdPath { get; }
    string LicenseRenewalRequestPath { get; }
    string BundledEulaDirectory { get; }
    string LogDirectory { get; }
    string UpdatesDirectory { get; }
    string DbBackupsDirectory { get; }
    string LastBackupMetadataPath { get; }
    string TrustedDeviceTokenPath { get; }
    string SavedLoginCredentialsPath { get; }
}
