/*
 * Holds a starting Quantity and AvgCostPerUnit for one PortfolioId and InstrumentId. Quantity is a
 * whole long.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PortfolioInitialPosition
{
    public long Id { get; set; }
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public long Quantity { get; set; }
    public decimal AvgCostPerUnit { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
