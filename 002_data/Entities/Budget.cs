/*
 * Holds one budgeted Amount for a CategoryId in a given Year and Month, with its Currency, as
 * plain settable properties with no logic.
 */
namespace NorlaVia.Domain.Entities;

public sealed class Budget
{
    public long Id { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int CategoryId { get; set; }
    public decimal Amount { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// Optional day-precision date with no time part; null leaves it unset.
    /// </summary>
    public DateOnly? PaymentDate { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
