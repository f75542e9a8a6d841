/*
 * Defines the fixed upper-case code strings for goal scopes, types, priorities, statuses and
 * source kinds, each with an All list in declaration order. It also defines the validation
 * exception and the immutable records that carry goal data. Only scopes and statuses have logic:
 * Normalize reduces any scope input to one of two codes, and IsFinished groups statuses by a
 * case-insensitive match.
 */
namespace NorlaVia.Application.Goals;

public static class GoalScopes
{
    public static readonly IReadOnlyList<string> All = [ShortTerm, Strategic];

    /// <summary>
    /// Anything other than a trimmed, case-insensitive match for STRATEGIC becomes SHORT, including
    /// null or empty input: " strategic " gives STRATEGIC, and "Weekly" gives SHORT.
    /// </summary>
    public static string Normalize(string? scope) =>
        string.Equals(scope?.Trim(), Strategic, StringComparison.OrdinalIgnoreCase) ? Strategic : ShortTerm;

    public const string ShortTerm = "SHORT";
    public const string Strategic = "STRATEGIC";
}

public static class GoalTypes
{
    public static readonly IReadOnlyList<string> All = [Savings, Invest, Expense];
    public const string Savings = "SAVINGS";
    public const string Invest = "INVEST";
    public const string Expense = "EXPENSE";
}

public static class GoalPriorities
{
    public static readonly IReadOnlyList<string> All = [Low, Medium, High];
    public const string Low = "LOW";
    public const string Medium = "MEDIUM";
    public const string High = "HIGH";
}

public static class GoalStatuses
{
    public static readonly IReadOnlyList<string> All =
    [
        Active, Paused, Achieved, Realized, Done
    ];
    public const string Active = "ACTIVE";
    public const string Paused = "PAUSED";
    public const string Achieved = "ACHIEVED";
    public const string Realized = "REALIZED";
    public const string Done = "DONE";

    /// <summary>
    /// Expects a non-null status, which is trimmed and upper-cased before matching. So " done"
    /// counts as finished, while ACTIVE and PAUSED do not.
    /// </summary>
    public static bool IsFinished(string status)
    {
        var s = status.Trim().ToUpperInvariant();
        return s is Achieved or Realized or Done;
    }
}

public static class GoalSourceKinds
{
    public static readonly IReadOnlyList<string> All = [Account, Portfolio];
    public const string Account = "ACCOUNT";
    public const string Portfolio = "PORTFOLIO";
}

public sealed class GoalValidationException : Exception
{
    /// <summary>
    /// Field records which input failed, separately from the readable message passed to the base
    /// exception.
    /// </summary>
    public GoalValidationException(string field, string message) : base(message) => Field = field;
    public string Field { get; }
}

/// <summary>
/// Currency falls back to PLN when a caller leaves it out.
/// </summary>
public sealed record GoalSummary(
    int GoalsCount,
    int ActiveCount,
    decimal RemainingTotal,
    decimal AvgProgressPct,
    string Currency = "PLN");

public sealed record GoalOverview(
    string Scope,
    GoalSummary Summary);

public sealed record GoalSourceBadge(
    string SourceKind,
    int SourceId,
    string Label,
    bool IsPrimary,
    string AllocationMode = "AUTO",
    decimal? AllocationFixedAmount = null);

public sealed record GoalRealizedExpenseItem(
    long Id,
    DateOnly Date,
    decimal Amount,
    string Currency,
    string Label,
    string? AccountName);
