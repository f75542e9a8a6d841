/*
 * Holds a position's Quantity, average cost, CostBasis and RealizedPl. It has no Id and only an
 * UpdatedAt timestamp.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PortfolioPositionSnapshot
{
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public long Quantity { get; set; }
    public decimal AvgCostPerUnit { get; set; }
    public decimal CostBasis { get; set; }
    public decimal RealizedPl { get; set; }
    public DateTime UpdatedAt { get; set; }
}
