/*
 * Holds the fixed option lists and label lookups for project statuses and item types, plus the
 * status tone. Codes are upper-cased before matching, so "active" and "ACTIVE" both give
 * "Aktywny". Null or blank values show a dash, and unknown codes come back unchanged.
 */
namespace NorlaVia.Desktop.Ui;

public static class ProjectLabels
{
    public static IReadOnlyList<UiCodeOption> ProjectStatusOptions { get; } =
    [
        new("DRAFT", "Szkic"),
        new("ACTIVE", "Aktywny"),
        new("COMPLETED", "Ukończony"),
        new("CANCELLED", "Anulowany")
    ];

    public static IReadOnlyList<UiCodeOption> ProjectItemTypeOptions { get; } =
    [
        new("EXPENSE", "Wydatek"),
        new("INCOME", "Przychód")
    ];

    public static string ProjectStatus(string? value) => (value ?? string.Empty).ToUpperInvariant() switch
    {
        "DRAFT" => "Szkic",
        "ACTIVE" => "Aktywny",
        "COMPLETED" => "Ukończony",
        "CANCELLED" => "Anulowany",
        _ => string.IsNullOrWhiteSpace(value) ? "—" : value
    };

    public static string ProjectItemType(string? value) => (value ?? string.Empty).ToUpperInvariant() switch
    {
        "EXPENSE" => "Wydatek",
        "INCOME" => "Przychód",
        _ => string.IsNullOrWhiteSpace(value) ? "—" : value
    };

    /// <summary>
    /// DRAFT and every unknown code share the neutral tone.
    /// </summary>
    public static string ProjectStatusTone(string? value) => (value ?? string.Empty).ToUpperInvariant() switch
    {
        "ACTIVE" => UiTone.Success,
        "COMPLETED" => UiTone.Info,
        "CANCELLED" => UiTone.Danger,
        _ => UiTone.Neutral
    };

    /// <summary>
    /// Unlike the fixed lists above, these keep the caller's codes and their order, labelling each
    /// code through the lookup. An unknown code therefore appears with itself as its label.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> StatusOptionsFrom(IEnumerable<string> codes) =>
        codes.Select(code => new UiCodeOption(code, ProjectStatus(code))).ToArray();

    public static IReadOnlyList<UiCodeOption> ItemTypeOptionsFrom(IEnumerable<string> codes) =>
        codes.Select(code => new UiCodeOption(code, ProjectItemType(code))).ToArray();
}
