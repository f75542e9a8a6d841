/*
 * Declares six async contracts for the organization admin hub: organization settings, member
 * listing and creation, per-module menu visibility, onboarding state, notification preferences,
 * and global configuration of contribution limits and notification templates. Every method takes
 * an optional cancellation token, and list reads return IReadOnlyList rather than mutable
 * collections.
 */
namespace NorlaVia.Application.Admin;

public interface IOrgSettingsService
{
    Task<OrgSettingsDto?> GetAsync(CancellationToken cancellationToken = default);

    Task UpdateAsync(string? name, string? baseCurrency, CancellationToken cancellationToken = default);
}

public interface IOrgUsersService
{
    Task<IReadOnlyList<OrgMemberDto>> ListMembersAsync(CancellationToken cancellationToken = default);

    Task<OrgMemberDto> CreateAsync(CreateOrgUserRequest request, CancellationToken cancellationToken = default);
}

public interface IOrgMenuVisibilityService
{
    Task<IReadOnlyList<MenuVisibilityItem>> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Visibility is written in bulk as a map from module key to a visible flag, while
    /// IsVisibleAsync below checks a single key.
    /// </summary>
    Task SetAsync(IReadOnlyDictionary<string, bool> visibility, CancellationToken cancellationToken = default);

    Task<bool> IsVisibleAsync(string moduleKey, CancellationToken cancellationToken = default);
}

public interface IOnboardingService
{
    Task<OnboardingStateDto> GetStateAsync(CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Without an explicit argument the snooze length is 7 days.
    /// </summary>
    Task SnoozeAsync(int days = 7, CancellationToken cancellationToken = default);
}

public interface INotificationPreferenceService
{
    Task<IReadOnlyList<NotificationPreferenceDto>> GetAsync(CancellationToken cancellationToken = default);

    Task SetEnabledAsync(string notificationType, bool enabled, CancellationToken cancellationToken = default);
}

public interface IGlobalConfigService
{
    Task<IReadOnlyList<ContributionLimitDto>> ListContributionLimitsAsync(CancellationToken cancellationToken = default);

    Task UpsertContributionLimitAsync(ContributionLimitDto limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Templates are listed with NotificationPreferenceDto, the same shape the per-user preference
    /// service returns, and each template is toggled by its notification type string.
    /// </summary>
    Task<IReadOnlyList<NotificationPreferenceDto>> ListTemplatesAsync(CancellationToken cancellationToken = default);

    Task SetTemplateEnabledAsync(string notificationType, bool enabled, CancellationToken cancellationToken = default);
}
