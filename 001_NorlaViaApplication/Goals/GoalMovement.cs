/*
 * Immutable records that carry goal movement rows, a movement being entered along with its type,
 * and the choice lists a goal form offers.
 */
namespace NorlaVia.Application.Goals;

public sealed record GoalMovementItem(
    int Id,
    DateOnly MovementDate,
    decimal Amount,
    string Note);

/// <summary>
/// Unlike GoalMovementItem, this record has no Id and adds MovementType as plain text, so no set of
/// allowed values is enforced here.
/// </summary>
public sealed record GoalMovementDraft(
    string MovementType,
    DateOnly MovementDate,
    decimal Amount,
    string Note);

public sealed record GoalAccountOption(
    int Id,
    string Name,
    string Currency);

public sealed record GoalPortfolioOption(
    int Id,
    string Name,
    string Currency,
    string AccountType);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record GoalFormOptions(
    IReadOnlyList<string> Scopes,
    IReadOnlyList<string> Types,
    IReadOnlyList<string> Priorities,
    IReadOnlyList<string> Statuses,
    IReadOnlyList<GoalAccountOption> Accounts,
    IReadOnlyList<GoalPortfolioOption> Portfolios);
