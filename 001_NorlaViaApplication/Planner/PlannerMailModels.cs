/*
 * Records for planner mail settings, one shape for reading and one for editing, plus an
 * id-and-name category option.
 */
namespace NorlaVia.Application.Planner;

/// <summary>
/// Exposes only whether a password exists, never the password text.
/// </summary>
public sealed record PlannerMailSettingsView(
    bool IsEnabled,
    string Host,
    int Port,
    string Security,
    string Username,
    bool HasPassword,
    string FromAddress,
    string ToAddress,
    int DefaultDaysBefore,
    bool SendOnDueDate,
    bool SendOnceOverdue);

/// <summary>
/// Password is nullable here, unlike the view's boolean flag.
/// </summary>
public sealed record PlannerMailSettingsDraft(
    bool IsEnabled,
    string Host,
    int Port,
    string Security,
    string Username,
    string? Password,
    string FromAddress,
    string ToAddress,
    int DefaultDaysBefore,
    bool SendOnDueDate,
    bool SendOnceOverdue);

public sealed record PlannerFinancialCategoryOption(int Id, string Name);
