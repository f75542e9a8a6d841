/*
 * Holds the project data shapes: a list row with planned and spent amounts and item progress, a
 * summary with counts and totals in one currency, the overview that pairs the two, a draft with
 * optional id, budget, dates and template, and a validation exception that carries the failing
 * field name alongside its message.
 */
namespace NorlaVia.Application.Projects;

public sealed record ProjectListItem(
    long Id,
    string Name,
    string Status,
    string StatusLabel,
    string Currency,
    DateOnly? DateStart,
    DateOnly? DateEnd,
    decimal PlannedBudget,
    decimal SpentTotal,
    int ItemsCount,
    int ItemsCompletedCount,
    decimal ProgressPercent);

public sealed record ProjectSummary(int Count, int ActiveCount, decimal TotalPlanned, decimal TotalSpent, string Currency);

public sealed record ProjectOverview(IReadOnlyList<ProjectListItem> Items, ProjectSummary Summary);

public sealed record ProjectDraft(
    long? Id,
    string Name,
    string? Description,
    string Currency,
    decimal? BudgetTotal,
    DateOnly? DateStart,
    DateOnly? DateEnd,
    string Status,
    int? TemplateId);

public sealed class ProjectValidationException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}
