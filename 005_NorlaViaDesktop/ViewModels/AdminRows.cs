/*
 * Turns admin data objects (organization members, notification preferences, audit log entries and
 * trusted devices) into rows for the desktop screens. Raw role, status, result and action codes
 * become Polish labels, and each row gets a tone key such as "success", "warning", "danger" or
 * "neutral". The menu and notification rows are mutable observable classes whose toggles raise
 * change notifications, and the others are immutable records built through static From factories.
 * Audit rows store "—" for missing values, and their tooltip properties check for that placeholder
 * so empty lines are left out.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Admin;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Visible is the only mutable state here, and SetProperty raises PropertyChanged only when the new
/// value differs from the stored one.
/// </summary>
public sealed class MenuVisibilityRow : ObservableObject
{
    private bool _visible;

    public MenuVisibilityRow(string moduleKey, string label, bool visible)
    {
        ModuleKey = moduleKey;
        Label = label;
        _visible = visible;
    }

    public string ModuleKey { get; }
    public string Label { get; }

    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }
}

public sealed record MemberRowVm(
    string Username,
    string DisplayName,
    string OrganizationRole,
    string RoleLabel,
    string Status,
    string StatusLabel,
    string StatusTone)
{
    public static MemberRowVm From(OrgMemberDto member)
    {
        // Status is trimmed before matching, so " active " counts as active, as does any status
        // beginning with "aktyw" in any case. A status that is not active keeps its raw text as
        // the label and gets the warning tone.
        var isActive = member.Status.Trim().Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)
                       || member.Status.Trim().StartsWith("aktyw", StringComparison.OrdinalIgnoreCase);
        return new MemberRowVm(
            member.Username,
            member.DisplayName,
            member.OrganizationRole,
            FormatRoleLabel(member.OrganizationRole),
            member.Status,
            isActive ? "Aktywny" : member.Status,
            isActive ? "success" : "warning");
    }

    private static string FormatRoleLabel(string role)
    {
        var normalized = role.Trim();
        // Matching uses the upper-invariant form, so "admin" maps to "Administrator". An unknown
        // role comes back trimmed but with its own casing, e.g. " Guest " becomes "Guest".
        return normalized.ToUpperInvariant() switch
        {
            "OWNER" or "WŁAŚCICIEL" or "WLASCICIEL" => "Właściciel",
            "ADMIN" or "ADMINISTRATOR" => "Administrator",
            "MEMBER" or "CZŁONEK" or "CZLONEK" => "Członek",
            "VIEWER" or "PODGLĄD" or "PODGLAD" => "Podgląd",
            _ => normalized
        };
    }
}

public sealed class NotificationTemplateRowVm : ObservableObject
{
    private bool _isEnabled;

    public NotificationTemplateRowVm(string notificationType, string name, int daysBefore, bool isEnabled)
    {
        NotificationType = notificationType;
        Name = name;
        DaysBefore = daysBefore;
        _isEnabled = isEnabled;
    }

    public string NotificationType { get; }
    public string Name { get; }
    public int DaysBefore { get; }
    /// <summary>
    /// For example, DaysBefore 3 gives "3 dni przed".
    /// </summary>
    public string DaysBeforeText => $"{DaysBefore} dni przed";

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // SetProperty returns true only on an actual change. The three computed labels depend
            // on IsEnabled, so without these notifications bound controls would keep showing the
            // old text.
            if (SetProperty(ref _isEnabled, value))
            {
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(StatusTone));
                OnPropertyChanged(nameof(ToggleLabel));
            }
        }
    }

    public string StatusLabel => IsEnabled ? "Włączone" : "Wyłączone";

    public string StatusTone => IsEnabled ? "success" : "neutral";

    public string ToggleLabel => IsEnabled ? "Wyłącz" : "Włącz";

    public static NotificationTemplateRowVm From(NotificationPreferenceDto dto) =>
        new(dto.NotificationType, dto.Name, dto.DaysBefore, dto.TemplateEnabled);
}

public sealed record AuditRowVm(
    string CreatedAtText,
    string Username,
    string Action,
    string ActionLabel,
    string EventType,
    string Result,
    string ResultLabel,
    string Details,
    string IpAddress,
    string ResultTone)
{
    /// <summary>
    /// FormatActionLabel returns unknown codes unchanged. In that case, or when Action is blank,
    /// only the label is shown. Otherwise the code is appended, e.g. "Wylogowanie · LOGOUT".
    /// </summary>
    public string EventLineText =>
        string.IsNullOrWhiteSpace(Action) || string.Equals(ActionLabel, Action, StringComparison.Ordinal)
            ? ActionLabel
            : $"{ActionLabel} · {Action}";

    /// <summary>
    /// Uses the same condition as EventLineText, so it is true exactly when the code appears after
    /// the label.
    /// </summary>
    public bool HasDistinctActionCode =>
        !string.IsNullOrWhiteSpace(Action) && !string.Equals(ActionLabel, Action, StringComparison.Ordinal);

    /// <summary>
    /// From stores "—" for blank details, and that placeholder is treated the same as an empty
    /// string so no blank second line is added.
    /// </summary>
    public string EventTooltip =>
        Details is "—" or ""
            ? EventLineText
            : $"{EventLineText}{Environment.NewLine}{Details}";

    /// <summary>
    /// The first four lines are always present, while details and the "IP:" line are added only
    /// when they hold real values.
    /// </summary>
    public string RowTooltip =>
        $"{CreatedAtText}{Environment.NewLine}{Username}{Environment.NewLine}{EventLineText}{Environment.NewLine}{ResultLabel}"
        + (Details is not ("—" or "") ? $"{Environment.NewLine}{Details}" : "")
        + (IpAddress is not ("—" or "") ? $"{Environment.NewLine}IP: {IpAddress}" : "");

    public static AuditRowVm From(AuditLogEntryDto entry)
    {
        var result = entry.Result ?? string.Empty;
        // A result can match both success and failure, e.g. "success_with_error". The ternaries
        // below test success first, so success wins in both the label and the tone.
        var success = result.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase)
                      || result.Contains("success", StringComparison.OrdinalIgnoreCase)
                      || result.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase)
                      || result.Trim().StartsWith("powod", StringComparison.OrdinalIgnoreCase);
        var failure = result.Equals("ERROR", StringComparison.OrdinalIgnoreCase)
                      || result.Contains("fail", StringComparison.OrdinalIgnoreCase)
                      || result.Contains("error", StringComparison.OrdinalIgnoreCase)
                      || result.Contains("błąd", StringComparison.OrdinalIgnoreCase);

        // The pl-PL culture gives Polish month abbreviations, and ToLocalTime shifts the timestamp
        // to the machine's time zone before formatting.
        var culture = CultureInfo.GetCultureInfo("pl-PL");

        return new AuditRowVm(
            entry.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", culture),
            entry.Username ?? $"#{entry.UserId}",
            entry.Action,
            FormatActionLabel(entry.Action),
            string.IsNullOrWhiteSpace(entry.EventType) ? "—" : entry.EventType,
            result,
            success ? "Sukces" : failure ? "Błąd" : string.IsNullOrWhiteSpace(result) ? "—" : result,
            string.IsNullOrWhiteSpace(entry.Details) ? "—" : entry.Details,
            string.IsNullOrWhiteSpace(entry.IpAddress) ? "—" : entry.IpAddress,
            success ? "success" : failure ? "danger" : "neutral");
    }

    private static string FormatActionLabel(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return "—";
        }

        // Upper-casing lets "logout" match "LOGOUT". Unmapped codes are returned unchanged, which
        // EventLineText detects so it shows them only once.
        return action.ToUpperInvariant() switch
        {
            "LOGIN_SUCCESS" => "Logowanie udane",
            "LOGIN_FAILURE" or "LOGIN_FAILED" => "Logowanie nieudane",
            "LOGOUT" => "Wylogowanie",
            "TOTP_ENABLED" or "TOTP_ENABLE" => "TOTP włączone",
            "TOTP_DISABLED" or "TOTP_DISABLE" => "TOTP wyłączone",
            "PASSWORD_CHANGE" => "Zmiana hasła",
            "BACKUP_CREATE" => "Utworzenie backupu",
            "BACKUP_RESTORE" => "Odtworzenie backupu",
            "USER_CREATE" => "Utworzenie użytkownika",
            _ => action
        };
    }
}

public sealed record TrustedDeviceRowVm(
    int Id,
    string DeviceLabel,
    string TrustedUntilText,
    string CreatedAtText,
    bool IsCurrent,
    string CurrentLabel,
    string CurrentTone)
{
    public static TrustedDeviceRowVm From(Application.Security.TrustedDeviceInfo device)
    {
        // The label is built only from the numeric id. Dates use invariant "yyyy-MM-dd HH:mm"
        // after local conversion, unlike audit rows, which use Polish month names.
        return new TrustedDeviceRowVm(
            device.Id,
            $"Urządzenie #{device.Id}",
            device.TrustedUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            device.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            device.IsCurrent,
            device.IsCurrent ? "Bieżące" : "Inne",
            device.IsCurrent ? "success" : "neutral");
    }
}
