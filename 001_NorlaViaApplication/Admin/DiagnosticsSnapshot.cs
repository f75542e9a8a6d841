namespace NorlaVia.Application.Admin;

/// <summary>
/// Migawka "Diagnostyka systemu" widoczna w UI admina.
/// </summary>
public sealed record DiagnosticsSnapshot(
    string AppVersion,
    string RuntimeVersion,
    string OsDescription,
    string EnvironmentName,
    bool IsDebug,
    string DatabasePath,
    string DatabaseDriver,
    string DatabaseVersion,
    long? DatabaseSizeBytes,
    string DatabaseSizeHuman);
