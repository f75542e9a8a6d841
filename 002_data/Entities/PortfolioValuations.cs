/*
 * Holds one ValueAmount for a PortfolioId in a YearMonth, which is a required string rather than a
 * date type.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PortfolioValuation
{
    public int Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int PortfolioId { get; set; }
    public required string YearMonth { get; set; }
    public decimal ValueAmount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
