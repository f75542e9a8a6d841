/*
 * Declares the goal budget plan contract: a schema check, a plan view per goal, creating a plan
 * from a draft, editing one item's planned amount, and setting a category's mode or rebalancing
 * it. Every call except the schema check takes a string scope together with the goal id.
 */
namespace NorlaVia.Application.Goals;

public interface IGoalBudgetPlanService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<GoalBudgetPlanView> ListForGoalAsync(string scope, int goalId, CancellationToken cancellationToken = default);

    Task<int> CreatePlanAsync(string scope, int goalId, GoalBudgetPlanCreateDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// Item ids are long, while goal and category ids are int.
    /// </summary>
    Task UpdateItemAsync(string scope, int goalId, long itemId, decimal plannedAmount, CancellationToken cancellationToken = default);

    Task SetModeAsync(string scope, int goalId, int categoryId, string mode, CancellationToken cancellationToken = default);

    Task RebalanceAsync(string scope, int goalId, int categoryId, CancellationToken cancellationToken = default);
}
