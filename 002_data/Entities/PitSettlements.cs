/*
 * Holds a PitRate and an optional IkzeLimit for one PortfolioId and TaxYear, as plain settable
 * properties.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PitSettlement
{
    public int Id { get; set; }
    public int PortfolioId { get; set; }
    public int TaxYear { get; set; }
    public decimal PitRate { get; set; }
    public decimal? IkzeLimit { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
