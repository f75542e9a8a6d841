/*
 * Holds one category template. ParentId is nullable, so a row with null has no parent set.
 */
namespace NorlaVia.Domain.Entities;

public sealed class CategoryTemplate
{
    public int Id { get; set; }
    public required string Kind { get; set; }
    public int? ParentId { get; set; }
    public required string Name { get; set; }
    public int SortOrder { get; set; }
    public bool IsFixedMonthlyCost { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
