/*
 * Maps asset type and vehicle kind codes, case-insensitively, to Polish labels and a tone name,
 * and builds option lists from code sequences. Unknown non-blank codes are shown as given, and
 * blank or null codes become a dash.
 */
using System.Linq;

namespace NorlaVia.Desktop.Ui;

public static class AssetLabels
{
    public static string Type(string type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "REAL_ESTATE" => "Nieruchomość",
        "VEHICLE" => "Pojazd",
        "CASH" => "Gotówka",
        "OTHER" => "Inny składnik",
        _ => string.IsNullOrWhiteSpace(type) ? "—" : type
    };

    public static string VehicleKind(string kind) => (kind ?? string.Empty).ToUpperInvariant() switch
    {
        "CAR" => "Samochód",
        "YACHT" => "Jacht",
        "MOTORCYCLE" => "Motocykl",
        "BICYCLE" => "Rower",
        "OTHER" => "Inny pojazd",
        _ => string.IsNullOrWhiteSpace(kind) ? "—" : kind
    };

    /// <summary>
    /// OTHER and unknown types share the "neutral" tone.
    /// </summary>
    public static string TypeTone(string type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "REAL_ESTATE" => "info",
        "VEHICLE" => "warning",
        "CASH" => "success",
        _ => "neutral"
    };

    /// <summary>
    /// Each code is kept unchanged as the option value, with Type supplying its label; the result
    /// is materialised into an array.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> TypesFrom(IEnumerable<string> codes) =>
        codes.Select(code => new UiCodeOption(code, Type(code))).ToArray();

    public static IReadOnlyList<UiCodeOption> VehicleKindsFrom(IEnumerable<string> codes) =>
        codes.Select(code => new UiCodeOption(code, VehicleKind(code))).ToArray();
}
