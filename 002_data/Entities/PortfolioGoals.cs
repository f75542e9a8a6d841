/*
 * Defines the goal record types: the goal itself, its sources, two kinds of dated movements,
 * assigned allocations, monthly budget plans with their plan modes, and life goal templates. All
 * are plain settable properties with no behaviour. PortfolioGoalSource, PortfolioGoalAllocation,
 * PfGoalBudgetPlan and PfGoalBudgetPlanMode each refer to a goal by an int GoalId together with a
 * GoalType or GoalScope string.
 */
namespace NorlaVia.Domain.Entities;

public sealed class PortfolioGoal
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public required string Scope { get; set; }
    public required string Name { get; set; }
    public required string GoalType { get; set; }
    public decimal TargetAmount { get; set; }
    /// <summary>
    /// CurrentAmount is stored, not computed; nothing in this type sums movements into it.
    /// </summary>
    public decimal CurrentAmount { get; set; }
    public DateOnly? DueDate { get; set; }
    /// <summary>
    /// SourceKind is required while SourceId is nullable, so a goal can name a source kind without
    /// an id.
    /// </summary>
    public required string SourceKind { get; set; }
    public int? SourceId { get; set; }
    public bool IsDedicated { get; set; }
    public required string Priority { get; set; }
    public required string Status { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PortfolioGoalSource
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public required string GoalType { get; set; }
    public int GoalId { get; set; }
    public required string SourceKind { get; set; }
    public int SourceId { get; set; }
    /// <summary>
    /// AllocationPercentage and AllocationFixedAmount are both nullable next to the required
    /// AllocationMode string; nothing here enforces which one a given mode needs.
    /// </summary>
    public decimal? AllocationPercentage { get; set; }
    public bool IsPrimary { get; set; }
    public required string AllocationMode { get; set; }
    public decimal? AllocationFixedAmount { get; set; }
    public DateTime? AllocationUpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PortfolioGoalMovement
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int GoalId { get; set; }
    public DateOnly MovementDate { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Has the same fields as PortfolioGoalMovement but is a separate type, so its rows are kept apart
/// from ordinary movements.
/// </summary>
public sealed class PortfolioGoalStrategicMovement
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int GoalId { get; set; }
    public DateOnly MovementDate { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Has no Id property; it stores an AssignedAmount in a Currency for one goal and source pair.
/// </summary>
public sealed class PortfolioGoalAllocation
{
    public int UserId { get; set; }
    public required string GoalType { get; set; }
    public int GoalId { get; set; }
    public required string SourceKind { get; set; }
    public int SourceId { get; set; }
    public required string Currency { get; set; }
    public decimal AssignedAmount { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PfGoalBudgetPlan
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public required string GoalScope { get; set; }
    public int GoalId { get; set; }
    public int CategoryId { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal PlannedAmount { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// PlanMode is stored on each monthly plan row as well as in PfGoalBudgetPlanMode, and nothing
    /// here keeps the two in step.
    /// </summary>
    public DateOnly? PaymentDate { get; set; }
    public required string PlanMode { get; set; }
    /// <summary>
    /// EditedAt and EditedBy are nullable and stay null on rows with no recorded edit.
    /// </summary>
    public DateTime? EditedAt { get; set; }
    public int? EditedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PfGoalBudgetPlanMode
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public required string GoalScope { get; set; }
    public int GoalId { get; set; }
    public int CategoryId { get; set; }
    public required string PlanMode { get; set; }
    public DateTime? EditedAt { get; set; }
    public int? EditedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class LifeGoalsTemplate
{
    /// <summary>
    /// Id is a required string rather than a number, unlike most other types here.
    /// </summary>
    public required string Id { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public required string AgeGroup { get; set; }
    public required string Horizon { get; set; }
    public required string Category { get; set; }
    public required string PriorityDefault { get; set; }

    /// <summary>
    /// CostEstimatePln and TriggerTags are free text; any structure inside them is not parsed here.
    /// </summary>
    public string? CostEstimatePln { get; set; }
    public string? TriggerTags { get; set; }

    public bool Repeatable { get; set; }
    public bool EnabledByDefault { get; set; }
    public bool IsBlocked { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
