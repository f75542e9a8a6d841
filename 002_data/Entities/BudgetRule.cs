/*
 * Holds a recurring budget rule as plain properties. Kind, Currency, Frequency and Distribution
 * are required strings, and nothing here checks their allowed values.
 */
namespace NorlaVia.Domain.Entities;

public sealed class BudgetRule
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public int CategoryId { get; set; }
    public required string Kind { get; set; }
    public decimal Amount { get; set; }
    public required string Currency { get; set; }

    public required string Frequency { get; set; }
    /// <summary>
    /// A plain int; nothing in this type limits which bits may be set.
    /// </summary>
    public int MonthsMask { get; set; }
    public required string Distribution { get; set; }
    public int? PaymentDay { get; set; }

    /// <summary>
    /// Both years are optional, and nothing here keeps StartYear at or below EndYear.
    /// </summary>
    public int? StartYear { get; set; }
    public int? EndYear { get; set; }

    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
