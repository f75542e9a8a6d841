/*
 * Fixed upper-case codes for project statuses and item types, each gathered in an All list, plus
 * immutable records that pair a code or id with a display name.
 */
namespace NorlaVia.Application.Projects;

public static class ProjectStatuses
{
    public const string Draft = "DRAFT";
    public const string Active = "ACTIVE";
    public const string Completed = "COMPLETED";
    public const string Cancelled = "CANCELLED";
    /// <summary>
    /// Holds the four status codes in declaration order, built once when the type initializes.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Draft, Active, Completed, Cancelled];
}
public static class ProjectItemTypes
{
    public const string Expense = "EXPENSE";
    public const string Income = "INCOME";
    public static readonly IReadOnlyList<string> All = [Expense, Income];
}
public sealed record ProjectCurrencyOption(string Code, string CurrencyName);
public sealed record ProjectCategoryOption(int Id, string Name);
public sealed record ProjectTemplateOption(int Id, string Name, string? Description);
