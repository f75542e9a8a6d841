namespace NorlaVia.Application.Planner;

/// <summary>
/// Filtry listy spraw (<see cref="IPlannerService.ListTasksAsync"/>): „inbox” i „open” — sprawy otwarte,
/// „completed” — zrealizowane, „today”/„overdue”/„upcoming” — otwarte według terminu, „idle” — otwarte bez terminu.
/// </summary>
public static class PlannerFilters
{
    public static bool IsIdle(string? filter) => Normalize(filter) == "idle";

    /// <summary>
    /// Only the date part of referenceDate counts. Open tasks with no due date never match today,
    /// overdue or upcoming, because comparisons with null are false.
    /// </summary>
    public static bool Matches(string? filter, DateTime? completedAt, DateOnly? dueDate, DateTime referenceDate)
    {
        var today = DateOnly.FromDateTime(referenceDate);
        return Normalize(filter) switch
        {
            "completed" => completedAt is not null,
            "today" => completedAt is null && dueDate == today,
            "overdue" => completedAt is null && dueDate < today,
            "upcoming" => completedAt is null && dueDate > today,
            "idle" => completedAt is null && dueDate is null,
            _ => completedAt is null,
        };
    }

    /// <summary>
    /// Null becomes empty, so it takes the default branch like an unknown filter: open tasks only.
    /// </summary>
    private static string Normalize(string? filter) => (filter ?? string.Empty).Trim().ToLowerInvariant();
}
