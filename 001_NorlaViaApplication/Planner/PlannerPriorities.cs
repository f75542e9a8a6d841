/*
 * Maps stored priority codes to Polish labels and to sort ranks; NONE, blank and unknown codes all
 * fall back to the no-priority label and rank 0.
 */
namespace NorlaVia.Application.Planner;

/// <summary>Priorytety spraw planisty (kody zapisywane w planner_tasks.priority).</summary>
public static class PlannerPriorities
{
    public static IReadOnlyList<string> All { get; } = ["NONE", "LOW", "MEDIUM", "HIGH"];

    public static string Label(string? priority) => Normalize(priority) switch
    {
        "LOW" => "Niski",
        "MEDIUM" => "Średni",
        "HIGH" => "Wysoki",
        _ => "Bez priorytetu",
    };

    /// <summary>Waga do sortowania: wyższy priorytet — większa liczba.</summary>
    public static int Rank(string? priority) => Normalize(priority) switch
    {
        "LOW" => 1,
        "MEDIUM" => 2,
        "HIGH" => 3,
        _ => 0,
    };

    /// <summary>
    /// Null becomes NONE, and input is trimmed and upper-cased, so " high " gets rank 3 and the
    /// label Wysoki.
    /// </summary>
    private static string Normalize(string? priority) => (priority ?? "NONE").Trim().ToUpperInvariant();
}
