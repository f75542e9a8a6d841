namespace NorlaVia.Application.Admin;

/// <summary>
/// Stan kopii zapasowej widoczny w UI admina.
/// <para>
/// Trzymane odrębnie od <see cref="DiagnosticsSnapshot"/>
/// — to samodzielna karta w panelu kopii z polami dedykowanymi plikowemu
/// BackupService: format (sqlite/json/none), czy faktycznie istnieje implementacja
/// przywracania (SupportsFileRestore), data ostatniej kopii (gdy znana).
/// </para>
/// </summary>
public sealed record BackupInfo(
    bool IsEnabled,
    bool SupportsFileRestore,
    string Driver,
    string Format,
    string DatabasePath,
    long? DatabaseSizeBytes,
    string DatabaseSizeHuman,
    DateTimeOffset? LastBackupAt = null);
