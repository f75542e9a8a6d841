/*
 * Immutable row describing one task with its list, category, priority, due date and completion;
 * the due time and the project, goal and asset links default to null.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerTaskListItem(
    long Id,
    string Title,
    long? ListId,
    string? ListName,
    long? CategoryId,
    string? CategoryName,
    string Priority,
    string PriorityLabel,
    DateOnly? DueDate,
    bool IsCompleted,
    DateTime? CompletedAt,
    string RecurrenceKind,
    int LinkedTransactionCount,
    TimeOnly? DueTime = null,
    long? ProjectId = null,
    int? GoalId = null,
    long? AssetId = null);
