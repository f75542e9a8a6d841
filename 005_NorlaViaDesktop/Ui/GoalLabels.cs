/*
 * Turns goal-related codes (type, priority, status, source kind, allocation mode and movement
 * direction) into Polish labels. It uses the same case-insensitive switch as the finance labels,
 * giving a dash for blank input and passing unknown codes through. StatusTone maps the same status
 * codes to a tone name instead of a label. The fixed lists and the *From helpers build
 * UiCodeOption items by calling these lookups, so their labels match the single-code functions.
 */
using System.Text.Json;
using System.Windows;

namespace NorlaVia.Desktop.Ui;

public static class GoalLabels
{
    public static string Type(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "SAVINGS" => "Oszczędności",
            "INVEST" => "Inwestycje",
            "EXPENSE" => "Wydatek",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    public static string Priority(string? priority)
        => (priority ?? string.Empty).ToUpperInvariant() switch
        {
            "HIGH" => "Wysoki",
            "MEDIUM" => "Średni",
            "LOW" => "Niski",
            _ => string.IsNullOrWhiteSpace(priority) ? "—" : priority
        };

    public static string Status(string? status)
        => (status ?? string.Empty).ToUpperInvariant() switch
        {
            "ACTIVE" => "Aktywny",
            "PAUSED" => "Wstrzymany",
            "ACHIEVED" => "Osiągnięty",
            "REALIZED" => "Zrealizowany",
            "DONE" => "Zakończony",
            _ => string.IsNullOrWhiteSpace(status) ? "—" : status
        };

    public static string SourceKind(string? kind)
        => (kind ?? string.Empty).ToUpperInvariant() switch
        {
            "ACCOUNT" => "Konto",
            "PORTFOLIO" => "Portfel inwestycyjny",
            _ => string.IsNullOrWhiteSpace(kind) ? "—" : kind
        };

    public static string AllocationMode(string? mode)
        => (mode ?? string.Empty).ToUpperInvariant() switch
        {
            "FIXED" => "Stała kwota",
            "AUTO" => "Podział proporcjonalny",
            _ => string.IsNullOrWhiteSpace(mode) ? "—" : mode
        };

    public static string MovementType(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "IN" => "Wpłata",
            "OUT" => "Wypłata",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    /// <summary>
    /// The three finished states share "info". Anything else, including null or blank, gets
    /// "neutral" rather than a dash.
    /// </summary>
    public static string StatusTone(string? status)
        => (status ?? string.Empty).ToUpperInvariant() switch
        {
            "ACTIVE" => "success",
            "PAUSED" => "warning",
            "ACHIEVED" or "REALIZED" or "DONE" => "info",
            _ => "neutral"
        };

    /// <summary>
    /// Keeps the caller's codes and their order, including unknown codes, whose label is then the
    /// code itself. The sequence is enumerated once into an array.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> TypesFrom(IEnumerable<string> codes)
        => codes.Select(code => new UiCodeOption(code, Type(code))).ToArray();

    public static IReadOnlyList<UiCodeOption> PrioritiesFrom(IEnumerable<string> codes)
        => codes.Select(code => new UiCodeOption(code, Priority(code))).ToArray();

    public static IReadOnlyList<UiCodeOption> StatusesFrom(IEnumerable<string> codes)
        => codes.Select(code => new UiCodeOption(code, Status(code))).ToArray();

    /// <summary>
    /// Built from the lookup functions when the type initializes, so a label changed in SourceKind
    /// also changes here.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> SourceKinds { get; } =
    [
        new("ACCOUNT", SourceKind("ACCOUNT")),
        new("PORTFOLIO", SourceKind("PORTFOLIO"))
    ];

    public static IReadOnlyList<UiCodeOption> AllocationModes { get; } =
    [
        new("FIXED", AllocationMode("FIXED")),
        new("AUTO", AllocationMode("AUTO"))
    ];

    public static IReadOnlyList<UiCodeOption> MovementTypes { get; } =
    [
        new("IN", MovementType("IN")),
        new("OUT", MovementType("OUT"))
    ];
}
