namespace NorlaVia.Application.Goals;

/// <summary>
/// Przydział wartości źródeł (konta, portfele) do celów dedykowanych (portfolio_goal_allocations):
/// cele AUTO dzielą źródło po równo, cele FIXED biorą stałą kwotę; nigdy ponad wartość źródła i brakującą kwotę celu.
/// </summary>
public interface IGoalAllocationService
{
    /// <summary>
    /// Lets callers check that the allocation storage exists before asking for a recalculation.
    /// </summary>
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task RecalcForScopeAsync(int userId, long accountId, string scope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recalculates only the listed sources instead of every source in the scope.
    /// </summary>
    Task RecalcForSourcesAsync(int userId, long accountId, string scope, IReadOnlyList<(string SourceKind, int SourceId)> sources, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sum currently assigned to one goal from all of its sources.
    /// </summary>
    Task<decimal> AssignedTotalAsync(int userId, string scope, int goalId, CancellationToken cancellationToken = default);

    Task<decimal> SourceValueAsync(long accountId, string sourceKind, int sourceId, CancellationToken cancellationToken = default);
}
