/*
 * Holds one insurance policy as plain settable properties. Name, InsuranceType, InsurerName and
 * Currency are required; the other descriptive fields are optional.
 */
namespace NorlaVia.Domain.Entities;

public sealed class Insurance
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }

    public required string Name { get; set; }
    public required string InsuranceType { get; set; }
    public required string InsurerName { get; set; }

    public string? PolicyNumber { get; set; }

    /// <summary>
    /// StartDate and EndDate are independent nullable dates; no rule here keeps EndDate on or after
    /// StartDate.
    /// </summary>
    public DateOnly? StartDate { get; set; }
    public DateOnly? EndDate { get; set; }

    public decimal? PremiumAmount { get; set; }
    public required string Currency { get; set; }

    public long? AssetId { get; set; }

    public bool ReminderEnabled { get; set; }
    public bool IsActive { get; set; }

    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
