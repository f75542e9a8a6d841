/*
 * Service contracts for administration: a diagnostics snapshot, backup creation, restore and
 * decryption, and an audit log that can be checked for schema readiness, written and queried.
 */
namespace NorlaVia.Application.Admin;

public interface IAdminDiagnosticsService
{
    Task<DiagnosticsSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

public interface IAdminBackupService
{
    /// <summary>
    /// Exposed next to RestoreAsync, which takes its own separate confirmation string argument.
    /// </summary>
    string RestoreConfirmation { get; }

    Task<BackupInfo> GetInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The password is optional, and the result records whether the output was encrypted.
    /// </summary>
    Task<BackupDownloadResult> CreateBackupAsync(
        string destinationPath,
        string? password = null,
        CancellationToken cancellationToken = default);

    Task RestoreAsync(
        string backupPath,
        string password,
        string confirmation,
        CancellationToken cancellationToken = default);

    Task DecryptToFileAsync(
        string encryptedPath,
        string password,
        string destinationPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike DecryptToFileAsync, this takes the encrypted data as a string rather than a file
    /// path.
    /// </summary>
    Task DecryptPayloadToFileAsync(
        string encryptedPayload,
        string password,
        string destinationPath,
        CancellationToken cancellationToken = default);
}

public interface IAuditLogService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(
        string action,
        string? details = null,
        string? eventType = null,
        string? sourceModule = null,
        string result = "SUCCESS",
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AuditLogEntryDto>> QueryAsync(
        AuditLogQuery query,
        CancellationToken cancellationToken = default);
}
