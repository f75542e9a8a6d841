/*
 * Holds one dated Amount with a required AdjType for a PortfolioId and TaxYear. It has CreatedAt
 * but no UpdatedAt.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PortfolioAdjustment
{
    public int Id { get; set; }
    public int PortfolioId { get; set; }
    public int TaxYear { get; set; }
    public DateOnly AdjDate { get; set; }
    public required string AdjType { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}
