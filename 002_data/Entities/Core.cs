/*
 * Holds user-level records for password reset, onboarding progress, per-account menu visibility
 * and email notifications with their templates, preferences and a sent log. The classes carry no
 * behavior and link through UserId, typed int throughout, and OrganizationAccountId, typed long.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PasswordResetToken
{
    public int Id { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// Holds a hash of the code rather than the code itself; the attempt and request counters start
    /// at 0 and WindowStartedAt has no default.
    /// </summary>
    public required string CodeHash { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int AttemptCount { get; set; }
    public int RequestCount { get; set; }
    public DateTime WindowStartedAt { get; set; }
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// ConsumedAt is the only nullable timestamp in this class.
    /// </summary>
    public DateTime? ConsumedAt { get; set; }
}

public sealed class UserOnboarding
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public long? OrganizationAccountId { get; set; }
    public required string StepKey { get; set; }
    public bool Completed { get; set; }
    public bool Skipped { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? SkippedAt { get; set; }
    public string? Data { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class UserOnboardingState
{
    /// <summary>
    /// Has no Id of its own; UserId is its only key-like field, and a null HideUntil sets no hide
    /// deadline.
    /// </summary>
    public int UserId { get; set; }
    public DateTime? HideUntil { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class AccountMenuVisibility
{
    /// <summary>
    /// Has no Id; OrganizationAccountId with ModuleKey are its only identifying fields.
    /// </summary>
    public long OrganizationAccountId { get; set; }
    public required string ModuleKey { get; set; }
    public bool Visible { get; set; }
}

public sealed class NotificationTemplate
{
    public int Id { get; set; }
    public required string NotificationType { get; set; }
    public required string Name { get; set; }
    public required string EmailSubject { get; set; }
    public required string EmailBody { get; set; }
    public int DaysBefore { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class UserNotificationPreference
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public required string NotificationType { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class NotificationSentLog
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public required string NotificationType { get; set; }
    /// <summary>
    /// EntityId is a string and EntityDate a date, so the log can refer to entities of any key
    /// type.
    /// </summary>
    public required string EntityId { get; set; }
    public DateOnly EntityDate { get; set; }
    public DateTime SentAt { get; set; }
}
