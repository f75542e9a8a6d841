namespace NorlaVia.Application.Admin;

/// <summary>
/// Wpis rejestru zdarzeń audytowych widoczny w UI administracyjnym.
/// </summary>
public sealed record AuditLogEntryDto(
    long Id,
    int UserId,
    string Username,
    string Action,
    string EventType,
    string SourceModule,
    string Result,
    string? Details,
    string? IpAddress,
    DateTime CreatedAt);
