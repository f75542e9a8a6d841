/*
 * Immutable records carrying a planner task's editable fields and the results of completing or
 * uncompleting a task, where each result pairs a task detail with a message.
 */
namespace NorlaVia.Application.Planner;

/// <summary>
/// The last five parameters default to null, so callers may omit them.
/// </summary>
public sealed record PlannerTaskDraft(
    long? Id,
    string Title,
    long? ListId,
    long? CategoryId,
    int? FinancialCategoryId,
    string Priority,
    DateOnly? DueDate,
    string Note,
    string RecurrenceKind,
    int RecurrenceInterval,
    int? RecurrenceWeekdaysMask,
    bool ReminderEnabled,
    int? ReminderDaysBefore,
    TimeOnly? DueTime = null,
    DateOnly? RecurrenceEndDate = null,
    long? ProjectId = null,
    int? GoalId = null,
    long? AssetId = null);

public sealed record PlannerCompleteResult(
    PlannerTaskDetail Task,
    PlannerTaskDetail? SpawnedTask,
    string Message);

public sealed record PlannerUncompleteResult(
    PlannerTaskDetail Task,
    bool SpawnedTaskRemoved,
    string Message);
