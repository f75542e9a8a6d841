using NorlaVia.Application.Planner;

namespace NorlaVia.Application.Goals;

/// <summary>Kontrakt źródła celu (draft).</summary>
public sealed record GoalSourceDraft(
    string SourceKind,
    int SourceId,
    bool IsPrimary,
    string AllocationMode = "AUTO",
    decimal? AllocationFixedAmount = null);

/// <summary>Draft celu (new/edit).</summary>
public sealed record GoalDraft(
    int? Id,
    string Scope,
    string Name,
    string GoalType,
    decimal TargetAmount,
    DateOnly? DueDate,
    string Priority,
    string Status,
    bool IsDedicated,
    string? Note,
    IReadOnlyList<GoalSourceDraft> Sources);

/// <summary>Widok szczegółu celu + postępu.</summary>
public sealed record GoalDetail(
    int Id,
    string Scope,
    string Name,
    string GoalType,
    decimal TargetAmount,
    decimal CurrentAmount,
    decimal ProgressPct,
    decimal Remaining,
    DateOnly? DueDate,
    string Priority,
    string Status,
    bool IsDedicated,
    string? Note,
    IReadOnlyList<GoalSourceBadge> Sources,
    // Timeline wpłat/wypłat na źródła celu.
    IReadOnlyList<GoalMovementItem> Movements,
    IReadOnlyList<PlannerCompletedTaskLink> CompletedTasks);
