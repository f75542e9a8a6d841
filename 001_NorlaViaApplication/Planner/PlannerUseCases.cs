/*
 * Defines the lists of options that fill a planner form, and the validation exception that pairs
 * an error message with the name of the form field that failed.
 */
namespace NorlaVia.Application.Planner;


/// <summary>Opcje słownikowe formularza planisty.</summary>
public sealed record PlannerFormOptions(
    IReadOnlyList<PlannerListItem> Lists,
    IReadOnlyList<PlannerCategoryItem> Categories,
    IReadOnlyList<PlannerFinancialCategoryOption> FinancialCategories,
    IReadOnlyList<string> Priorities,
    IReadOnlyList<string> RecurrenceKinds,
    IReadOnlyList<string> MailSecurities,
    IReadOnlyList<PlannerLinkOption> Projects,
    IReadOnlyList<PlannerLinkOption> Goals,
    IReadOnlyList<PlannerLinkOption> Assets);

/// <summary>Błąd walidacji formularza planisty. <see cref="Field"/> wskazuje pole do podświetlenia i focusu.</summary>
public sealed class PlannerValidationException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, so Message returns it, while field is stored without
    /// checks, so a null or empty name passes through unchanged.
    /// </summary>
    public PlannerValidationException(string field, string message)
        : base(message)
    {
        Field = field;
    }

    public string Field { get; }
}
