/*
 * Entity classes for users, organization accounts, trusted devices and audit entries. They are
 * plain mutable property bags with no behaviour of their own. They refer to each other only
 * through integer keys such as UserId and OrganizationAccountId, not through navigation
 * properties.
 */
namespace NorlaVia.Domain.Entities;

public sealed class User
{
    public int Id { get; set; }
    public required string Username { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>
    /// The installer stores a BCrypt hash here, never the plain password.
    /// </summary>
    public required string PasswordHash { get; set; }
    public required string Role { get; set; }
    public required string Status { get; set; }
    /// <summary>
    /// The installer's admin renewal clears this flag, together with the lockout fields below, so a
    /// renewed administrator can log in at once.
    /// </summary>
    public bool MustChangePassword { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public string? TwoFactorMethod { get; set; }
    public string? TwoFactorSecret { get; set; }
    /// <summary>
    /// The installer's admin renewal resets this counter to 0 and clears AccountLockedUntil.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public DateTime? AccountLockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    /// <summary>
    /// This defaults to "PLN". The installer overwrites it with the request currency after trimming
    /// and upper-casing it.
    /// </summary>
    public string BaseCurrency { get; set; } = "PLN";
    public string UiLanguage { get; set; } = "pl";
    /// <summary>
    /// The installer never sets this, so an administrator it creates keeps false.
    /// </summary>
    public bool IsInternalAdmin { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class OrganizationAccount
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public required string BaseCurrency { get; set; }
    public required string Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class UserTrustedDevice
{
    public int Id { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// Like PasswordHash, this stores a hash rather than the raw device token.
    /// </summary>
    public required string TokenHash { get; set; }
    public DateTime TrustedUntil { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}

public sealed class AuditLog
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public long? OrganizationAccountId { get; set; }
    public required string Action { get; set; }
    public required string EventType { get; set; }
    public string? SourceModule { get; set; }
    public required string Result { get; set; }
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
    public required string ActorType { get; set; }
    public string? UserAgent { get; set; }
    public required string EventUuid { get; set; }
    public DateTime EventTimestampUtc { get; set; }
    public DateTime CreatedAt { get; set; }
}
