/*
 * Immutable record describing a finished task, with its completion time and priority label.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerCompletedTaskLink(
    long Id,
    string Title,
    DateTime CompletedAt,
    DateOnly? DueDate,
    string PriorityLabel);
