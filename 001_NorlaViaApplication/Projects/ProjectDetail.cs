/*
 * Immutable record that bundles a project's settings, money totals, item counts, items, linked
 * transactions and completed planner tasks into one value.
 */
using NorlaVia.Application.Planner;

namespace NorlaVia.Application.Projects;

/// <summary>
/// Budget and start and end dates are nullable, so a project can leave them unset.
/// </summary>
public sealed record ProjectDetail(
    long Id,
    string Name,
    string? Description,
    string Currency,
    decimal? BudgetTotal,
    DateOnly? DateStart,
    DateOnly? DateEnd,
    string Status,
    decimal PlannedExpense,
    decimal SpentTotal,
    int ItemsCount,
    int ItemsCompletedCount,
    IReadOnlyList<ProjectItemDetail> Items,
    IReadOnlyList<ProjectLinkedTransaction> LinkedTransactions,
    IReadOnlyList<PlannerCompletedTaskLink> CompletedTasks);
