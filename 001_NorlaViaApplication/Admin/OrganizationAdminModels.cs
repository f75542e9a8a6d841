/*
 * Immutable positional records carry organization-admin data (user creation, settings, onboarding,
 * notification and audit-log query values); being records, two instances with equal field values
 * compare as equal.
 */
namespace NorlaVia.Application.Admin;

public sealed record CreateOrgUserRequest(
    string Username,
    string DisplayName,
    string Password,
    string OrganizationRole);

public sealed record OrgSettingsDto(long AccountId, string Name, string BaseCurrency, string Status);

public sealed record MenuVisibilityItem(string ModuleKey, string Label, bool Visible);

public sealed record OnboardingStateDto(bool ShouldShow, string CurrentStep, IReadOnlyList<string> Steps, IReadOnlyList<string> CompletedSteps);

public sealed record NotificationPreferenceDto(
    string NotificationType,
    string Name,
    int DaysBefore,
    bool TemplateEnabled,
    bool UserEnabled);

/// <summary>
/// Every parameter has a default, so new AuditLogQuery() is valid with all filters null and
/// PageSize 100; a with expression can then set only the fields needed.
/// </summary>
public sealed record AuditLogQuery(
    int? UserId = null,
    string? Action = null,
    string? EventType = null,
    string? Result = null,
    string? SourceModule = null,
    DateTime? From = null,
    DateTime? To = null,
    int PageSize = 100);
