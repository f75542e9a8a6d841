/*
 * Declares the two category kind constants and the immutable records that carry finance categories
 * and budget rules, as flattened list rows and as drafts with nullable ids.
 */
namespace NorlaVia.Application.Finance;

public static class CategoryKinds
{
    public const string Expense = "EXPENSE";
    public const string Income = "INCOME";
    /// <summary>
    /// Built from the two constants above, so it lists exactly Expense then Income.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Expense, Income];
}

/// <summary>
/// Each row carries the parent's and default account's names and currency beside their nullable
/// ids.
/// </summary>
public sealed record CategoryListItem(
    int Id,
    int? ParentId,
    string? ParentName,
    int? DefaultFinancialAccountId,
    string? DefaultAccountName,
    string? DefaultAccountCurrency,
    string Kind,
    string Name,
    int SortOrder,
    bool IsActive,
    bool IsFixedMonthlyCost);

public sealed record CategoryDraft(
    int? Id,
    int? ParentId,
    int? DefaultFinancialAccountId,
    string Kind,
    string Name,
    bool IsActive,
    bool IsFixedMonthlyCost);

public sealed record BudgetRuleDraft(
    long? Id,
    int CategoryId,
    string Kind,
    decimal Amount,
    string Currency,
    string Frequency,
    int? MonthsMask,
    int? StartMonth,
    string Distribution,
    int? PaymentDay,
    int? StartYear,
    int? EndYear,
    string? Note,
    bool IsActive);
