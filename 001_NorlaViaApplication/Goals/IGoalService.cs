/*
 * Declares goal operations. The schema check, form options and save take no scope argument, while
 * every other call takes a string scope and a goal id where one is needed. Goals are read as an
 * overview, a list or a detail. They are changed through save, delete and two status marks, and
 * their movements are added or removed by goal id plus movement id.
 */
namespace NorlaVia.Application.Goals;

public interface IGoalService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<GoalOverview> GetOverviewAsync(string scope, CancellationToken cancellationToken = default);

    Task<GoalFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GoalListItem>> ListAsync(string scope, CancellationToken cancellationToken = default);

    Task<GoalDetail> GetAsync(string scope, int id, CancellationToken cancellationToken = default);

    /// <summary>
    /// SaveAsync takes only the draft and returns a GoalDetail, so the caller gets the stored state
    /// back without calling GetAsync.
    /// </summary>
    Task<GoalDetail> SaveAsync(GoalDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(string scope, int id, CancellationToken cancellationToken = default);

    Task MarkAchievedAsync(string scope, int id, CancellationToken cancellationToken = default);

    Task MarkRealizedAsync(string scope, int id, CancellationToken cancellationToken = default);

    Task AddMovementAsync(string scope, int goalId, GoalMovementDraft draft, CancellationToken cancellationToken = default);

    Task DeleteMovementAsync(string scope, int goalId, int movementId, CancellationToken cancellationToken = default);
}
