/*
 * Holds one card record as plain settable properties with no behaviour. CardNumber and CardType
 * are marked required, so every object initializer must set them.
 */
namespace NorlaVia.Domain.Entities;

public sealed class AccountCard
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public int FinancialAccountId { get; set; }

    public required string CardNumber { get; set; }
    public required string CardType { get; set; }
    public string? ValidThru { get; set; }
    public bool IsActive { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
