/*
 * Defines a project, its line items and project templates as plain settable properties with no
 * behaviour. ProjectItem.ProjectId is a long, the same type as Project.Id, while ProjectTemplate
 * uses an int Id.
 */
namespace NorlaVia.Domain.Entities;

public sealed class Project {
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// BudgetTotal is nullable, so a project can exist without a total. DateStart and DateEnd are
    /// independent optional dates.
    /// </summary>
    public decimal? BudgetTotal { get; set; }
    public DateOnly? DateStart { get; set; }
    public DateOnly? DateEnd { get; set; }
    public required string Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class ProjectItem {
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public required string Type { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// PlannedAmount and PlannedDate are both optional, so an item can exist without a planned
    /// figure or date.
    /// </summary>
    public decimal? PlannedAmount { get; set; }
    public DateOnly? PlannedDate { get; set; }
    public int? CategoryId { get; set; }
    public long? FinancingSourceId { get; set; }
    /// <summary>
    /// Nullable here, unlike the required Project.Currency.
    /// </summary>
    public string? Currency { get; set; }
    public int SortOrder { get; set; }
    public string? Note { get; set; }
    public string? Link { get; set; }
    /// <summary>
    /// Stays null while no completion time is stored.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class ProjectTemplate {
    public int Id { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
