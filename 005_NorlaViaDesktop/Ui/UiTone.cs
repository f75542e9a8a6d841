/*
 * Defines the tone names used to colour UI elements. It derives a tone from a value's sign, from
 * budget progress, from payment badges and from severity strings.
 */
namespace NorlaVia.Desktop.Ui;

public static class UiTone
{
    public const string Success = "success";
    public const string Warning = "warning";
    public const string Danger = "danger";
    public const string Neutral = "neutral";
    public const string Info = "info";

    public static string FromSigned(decimal value) =>
        value > 0 ? Success : value < 0 ? Danger : Neutral;

    /// <summary>
    /// Wariant dla celu budżetu: paski przychodu i wydatku mają inne interpretacje sukcesu.
    /// </summary>
    public static string FromBudgetProgress(bool isExpense, decimal planned, decimal actual)
    {
        // Without a positive plan, any positive actual amount counts as fully over for an expense
        // (danger) or fully met for income (success). A zero actual stays neutral.
        if (planned <= 0m)
        {
            return actual > 0m ? isExpense ? Danger : Success : Neutral;
        }

        // For an expense, planned 100 and actual 85 give a ratio of 0.85, which is a warning; a
        // ratio above 1 is danger. For income, actual 70 gives 0.7, which is danger; a ratio of 1
        // or more is success.
        var ratio = actual / planned;
        if (isExpense)
        {
            return ratio > 1m ? Danger : ratio >= 0.8m ? Warning : Success;
        }

        return ratio >= 1m ? Success : ratio >= 0.8m ? Warning : Danger;
    }

    /// <summary>
    /// Badge keys are matched exactly and case-sensitively.
    /// </summary>
    public static string FromPaymentBadge(string badgeKey) => badgeKey switch
    {
        "overdue" => Danger,
        "today" or "tomorrow" => Warning,
        _ => Neutral
    };

    public static string FromSeverity(string severity) => severity.ToLowerInvariant() switch
    {
        Danger or "critical" or "high" => Danger,
        Warning or "medium" => Warning,
        Success => Success,
        Info or "low" => Info,
        _ => Neutral
    };

    /// <summary>
    /// Neutral and unknown severities are labelled "Info", the same as info.
    /// </summary>
    public static string PolishSeverityLabel(string severity) => FromSeverity(severity) switch
    {
        Danger => "Krytyczne",
        Warning => "Uwaga",
        Success => "Gotowe",
        Info => "Info",
        _ => "Info"
    };

    public static string PolishSuggestionLevel(string level) => level.ToLowerInvariant() switch
    {
        Danger => "Pilne",
        Warning => "Do uwagi",
        Success => "Gotowe",
        Info => "Info",
        _ => level
    };
}
