/*
 * Turns explanation JSON and short status codes into Polish display text. The three JSON
 * formatters parse with JsonDocument and read only properties of the expected value kind. When
 * parsing throws JsonException, they return the raw input unchanged. Reason texts pass through
 * MapReason and feature names through FeatureLabel, and both echo unknown values. The code
 * switches map fixed codes and echo anything else.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// Formatuje wyjaśnienia Momentum/Alpha na czytelny polski tekst.
/// </summary>
internal static class AlphaExplainPolish
{
    /// <summary>
    /// The text is built in order: label, then the missing-feature section, then the score only
    /// when nothing else was written. For example, {"label":"X","missing_critical":["ret_20d"]}
    /// gives "X. Brak krytycznych cech: stopa 20 sesji. Uzupełnij…".
    /// </summary>
    public static string FormatMomentum(string? explanationJson)
    {
        if (string.IsNullOrWhiteSpace(explanationJson))
        {
            return "Brak wyjaśnienia momentum.";
        }

        try
        {
            using var document = JsonDocument.Parse(explanationJson);
            var root = document.RootElement;
            var sb = new StringBuilder();

            if (root.TryGetProperty("label", out var label) && label.ValueKind == JsonValueKind.String)
            {
                sb.Append(label.GetString());
            }

            if (root.TryGetProperty("missing_critical", out var missing) && missing.ValueKind == JsonValueKind.Array)
            {
                // Non-string and blank items are dropped, so ["", 5] adds no section at all.
                var features = missing.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x!)
                    .ToList();
                if (features.Count > 0)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(". ");
                    }

                    sb.Append("Brak krytycznych cech: ");
                    sb.Append(string.Join(", ", features.Select(FeatureLabel)));
                    sb.Append(". Uzupełnij historię OHLCV (np. ≥250 sesji) i przelicz features/Momentum.");
                }
            }

            // For {"score":3.14159} this gives "Wynik momentum: 3.1". The invariant culture keeps
            // a dot as the decimal separator whatever the thread culture is.
            if (root.TryGetProperty("score", out var score) && score.ValueKind == JsonValueKind.Number
                && sb.Length == 0)
            {
                sb.Append("Wynik momentum: ");
                sb.Append(score.GetDouble().ToString("0.0", CultureInfo.InvariantCulture));
            }

            return sb.Length == 0 ? "Momentum: brak szczegółów." : sb.ToString();
        }
        catch (JsonException)
        {
            // Malformed JSON is shown verbatim instead of failing the caller.
            return explanationJson;
        }
    }

    /// <summary>
    /// Fields are checked in priority order: reason (mapped), then note as is, then status MISSING
    /// in any case, then the raw JSON. So {"status":"missing"} gives "Brak danych (MISSING)."
    /// </summary>
    public static string FormatStatusPayload(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "Brak danych.";
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()
                : null;
            var note = root.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;
            var status = root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;

            if (!string.IsNullOrWhiteSpace(reason))
            {
                return MapReason(reason);
            }

            if (!string.IsNullOrWhiteSpace(note))
            {
                return note;
            }

            if (string.Equals(status, "MISSING", StringComparison.OrdinalIgnoreCase))
            {
                return "Brak danych (MISSING).";
            }

            return json;
        }
        catch (JsonException)
        {
            return json;
        }
    }

    public static string FormatAlpha(string? explanationJson)
    {
        if (string.IsNullOrWhiteSpace(explanationJson))
        {
            return "Brak wyjaśnienia Alpha.";
        }

        try
        {
            using var document = JsonDocument.Parse(explanationJson);
            var root = document.RootElement;
            // A string reason short-circuits, and label, disclaimer and score are then ignored.
            if (root.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
            {
                return MapReason(reason.GetString()!);
            }

            var parts = new List<string>();
            if (root.TryGetProperty("label", out var label) && label.ValueKind == JsonValueKind.String)
            {
                parts.Add(label.GetString()!);
            }

            if (root.TryGetProperty("disclaimer", out var disclaimer) && disclaimer.ValueKind == JsonValueKind.String)
            {
                // The disclaimer also goes through MapReason, so known reason texts are translated
                // here too.
                parts.Add(MapReason(disclaimer.GetString()!));
            }

            if (root.TryGetProperty("score", out var score) && score.ValueKind == JsonValueKind.Number)
            {
                parts.Add("Wynik: " + score.GetDouble().ToString("0.0", CultureInfo.InvariantCulture));
            }

            // Parts are joined with " · ", so {"label":"A","score":2} gives "A · Wynik: 2.0".
            return parts.Count == 0 ? "Alpha: brak szczegółów." : string.Join(" · ", parts);
        }
        catch (JsonException)
        {
            return explanationJson;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "ok" or "MISSING_FUND+STALE" fall through and are
    /// returned unchanged. Null and empty both give a dash.
    /// </summary>
    public static string FormatDataQuality(string? code) => code switch
    {
        null or "" => "—",
        "OK" => "OK — dane aktualne.",
        "STALE" => "Nieaktualne (brak świeżego OHLCV).",
        "MISSING_FUND" => "Brak fundamentów PIT (Fund soft do zaliczenia spike).",
        "STALE+MISSING_FUND" => "Nieaktualne OHLCV + brak fundamentów PIT.",
        _ => code
    };

    public static string FormatOpportunityStatus(string? status) => status switch
    {
        "IGNORE" => "IGNORE — pomiń",
        "WATCH" => "WATCH — obserwuj",
        "ANALYZE" => "ANALYZE — analizuj",
        "BUY_ZONE" => "BUY_ZONE — strefa zainteresowania",
        "HOLD" => "HOLD — trzymaj",
        "REDUCE" => "REDUCE — redukuj",
        "EXIT" => "EXIT — wychodź",
        "" or null => "—",
        _ => status
    };

    /// <summary>
    /// Feature names without an entry are shown under their raw name.
    /// </summary>
    private static string FeatureLabel(string name) => name switch
    {
        "ret_20d" => "stopa 20 sesji",
        "ret_60d" => "stopa 60 sesji",
        "ret_120d" => "stopa 120 sesji",
        "ret_250d" => "stopa 250 sesji",
        "rs_wig_60" => "siła względna vs WIG (60)",
        "vol_20d" => "zmienność 20 sesji",
        "avg_turnover_20d" => "obrót średni 20 sesji",
        _ => name
    };

    /// <summary>
    /// Exact texts are tried first. Then any reason starting with "MISSING", in any case, such as
    /// "missing_ohlcv", collapses to one generic message. Anything else is returned unchanged.
    /// </summary>
    private static string MapReason(string reason) => reason switch
    {
        "PIT fundamentals spike FAIL — Fund soft only" =>
            "Fundamenty niedostępne: spike PIT niezaliczony — Fund Score tylko w trybie soft (bez claimów).",
        "brak krytycznych fundamentów" => "Brak krytycznych danych fundamentalnych.",
        "brak vol_20d" => "Brak cechy zmienności (vol_20d) — policz features po OHLCV.",
        "wymagane momentum+risk" => "Alpha wymaga momentum i risk — uzupełnij scores.",
        "Nie-OOS" => "Heurystyka — wynik nie jest zwalidowany OOS.",
        "Momentum MISSING" => "Brak wyniku Momentum — uruchom scoring na Dashboardzie.",
        _ when reason.StartsWith("MISSING", StringComparison.OrdinalIgnoreCase) =>
            "Brak danych (MISSING).",
        _ => reason
    };
}
