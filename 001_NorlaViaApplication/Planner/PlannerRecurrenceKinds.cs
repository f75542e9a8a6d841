/*
 * Lists recurrence codes and maps each to a Polish label, trimming and upper-casing first, so "
 * weekly " reads Co tydzień, while null or unknown kinds read Bez powtarzania.
 */
namespace NorlaVia.Application.Planner;

/// <summary>Rodzaje powtarzalności spraw (jak w <see cref="PlannerRecurrence"/>).</summary>
public static class PlannerRecurrenceKinds
{
    public static IReadOnlyList<string> All { get; } = ["NONE", "DAILY", "WEEKLY", "MONTHLY", "YEARLY"];

    public static string Label(string? kind) => (kind ?? "NONE").Trim().ToUpperInvariant() switch
    {
        "DAILY" => "Codziennie",
        "WEEKLY" => "Co tydzień",
        "MONTHLY" => "Co miesiąc",
        "YEARLY" => "Co rok",
        _ => "Bez powtarzania",
    };
}
