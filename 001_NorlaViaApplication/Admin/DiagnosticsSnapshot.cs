namespace NorlaVia.Application.Admin;

/// <summary>
/// Migawka "Diagnostyka systemu" widoczna w UI admina.
/// Wymagania: FR-ADM-13 (S). Pola są nazwane osobno od
/// <see cref="SystemInfoDto"/>, żeby UI mogło rozszerzyć blok "Diagnostyka"
/// o cel środowiska / flagę DEBUG bez modyfikowania kontraktu UserLog'owego.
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
