/*
 * Defines the accepted transaction type codes and an immutable set of optional filters for a paged
 * transaction list.
 */
namespace NorlaVia.Application.Finance;

public static class TransactionTypes
{
    public const string Income = "INCOME";
    public const string Expense = "EXPENSE";
    public const string Transfer = "TRANSFER";

    /// <summary>
    /// Holds the three codes in the order Income, Expense, Transfer.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Income, Expense, Transfer];
}

/// <summary>
/// Filters default to null or false, and paging starts at page 1 with 25 rows per page.
/// </summary>
public sealed record TransactionListFilters(
    DateOnly? DateFrom = null,
    DateOnly? DateTo = null,
    int? Year = null,
    int? Month = null,
    int? FinancialAccountId = null,
    string? Type = null,
    int? CategoryId = null,
    long? ProjectId = null,
    string? GoalScope = null,
    int? GoalId = null,
    bool PotentialDuplicates = false,
    int Page = 1,
    int PerPage = 25);
