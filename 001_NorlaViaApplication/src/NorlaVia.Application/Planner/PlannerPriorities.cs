namespace NorlaVia.Application.Planner;

/// <summary>Priorytety spraw Planera: kody zapisywane w bazie, etykiety i kolejność sortowania.</summary>
public static class PlannerPriorities
{
    public const string None = "NONE";
    public const string Low = "LOW";
    public const string Medium = "MEDIUM";
    public const string High = "HIGH";

    public static readonly IReadOnlyList<string> All = [None, Low, Medium, High];

    public static string Label(string? priority) => (priority ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        Low => "Niski",
        Medium => "Średni",
        High => "Wysoki",
        _ => "Brak",
    };

    /// <summary>Ranga do sortowania malejąco: wysoki priorytet najpierw.</summary>
    public static int Rank(string? priority) => (priority ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        High => 3,
        Medium => 2,
        Low => 1,
        _ => 0,
    };
}
