/*
 * Defines a cost type for one organization account, with a required name and kind, an optional
 * unit, an enabled flag and a sort position.
 */
using System;

namespace NorlaVia.Domain.Entities;

public sealed class RentalCostType
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public required string Name { get; set; }
    public required string Kind { get; set; }
    public string? Unit { get; set; }
    public bool IsEnabled { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
