/*
 * Records one settlement line: a label, snapshots of the method and rate, an optional quantity,
 * the amount, and optional JSON parameters, with CostTypeId allowed to be null.
 */
namespace NorlaVia.Domain.Entities;

public sealed class RentalSettlementItem
{
    public long Id { get; set; }
    public long SettlementId { get; set; }
    public long? CostTypeId { get; set; }
    public required string Label { get; set; }
    public required string MethodSnapshot { get; set; }
    public decimal? RateSnapshot { get; set; }
    public decimal? Quantity { get; set; }
    public decimal Amount { get; set; }
    public string? ParamsJson { get; set; }
    public string? Note { get; set; }
}
