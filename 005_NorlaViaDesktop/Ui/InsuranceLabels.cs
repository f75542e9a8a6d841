/*
 * Maps insurance type codes to Polish labels and UI tone names, matching them case-insensitively,
 * and builds option lists that pair each code with its label. Unknown codes keep their own text,
 * blank or null ones show a dash, and unknown tones fall back to neutral.
 */
namespace NorlaVia.Desktop.Ui;

public static class InsuranceLabels
{
    public static string Type(string type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "VEHICLE_OC" => "OC pojazdu",
        "VEHICLE_AC" => "AC pojazdu",
        "HOME" => "Mieszkanie / dom",
        "LIFE" => "Na życie",
        "HEALTH" => "Zdrowotne",
        "TRAVEL" => "Podróżne",
        "OTHER" => "Inne",
        _ => string.IsNullOrWhiteSpace(type) ? "—" : type
    };

    public static string TypeTone(string type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "VEHICLE_OC" or "VEHICLE_AC" => UiTone.Warning,
        "HOME" => UiTone.Info,
        "LIFE" or "HEALTH" => UiTone.Success,
        _ => UiTone.Neutral
    };

    public static IReadOnlyList<UiCodeOption> TypesFrom(IEnumerable<string> codes) =>
        codes.Select(code => new UiCodeOption(code, Type(code))).ToArray();
}
