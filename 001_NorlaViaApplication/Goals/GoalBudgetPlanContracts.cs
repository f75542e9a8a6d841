/*
 * Data shapes for creating a per-category budget plan on a goal, and an exception that reports
 * clashes with plans other goals already hold for that category.
 */
namespace NorlaVia.Application.Goals;

public sealed record GoalBudgetPlanCreateDraft(
    int CategoryId,
    decimal? MonthlyAmount,
    int? PaymentDay,
    string Currency,
    bool Overwrite,
    string Resolve);

public sealed record GoalBudgetPlanConflict(
    string GoalScope,
    int GoalId,
    string GoalName,
    IReadOnlyList<string> Months,
    decimal PlannedSum);

public sealed class GoalBudgetPlanConflictException : Exception
{
    /// <summary>
    /// The base message is fixed, so callers must read the details of each clash from Conflicts.
    /// </summary>
    public GoalBudgetPlanConflictException(IReadOnlyList<GoalBudgetPlanConflict> conflicts)
        : base("Plan dla tej kategorii istnieje już w innym celu.")
    {
        Conflicts = conflicts;
    }

    public IReadOnlyList<GoalBudgetPlanConflict> Conflicts { get; }
}
