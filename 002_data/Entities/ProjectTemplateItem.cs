/*
 * Holds one line of a template: a required type and name, an optional planned amount, a sort
 * position, an optional note and timestamps.
 */
using System;

namespace NorlaVia.Domain.Entities;

public sealed class ProjectTemplateItem
{
    public int Id { get; set; }
    public int TemplateId { get; set; }
    public required string Type { get; set; }
    public required string Name { get; set; }
    public decimal? PlannedAmount { get; set; }
    public int SortOrder { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
