/*
 * Builds goal suggestions synchronously from a scope and a list of goal items that the caller
 * passes in.
 */
namespace NorlaVia.Application.Goals;

public interface IGoalSuggestionService
{
    IReadOnlyList<GoalSuggestion> Build(string scope, IReadOnlyList<GoalListItem> goals);
}
