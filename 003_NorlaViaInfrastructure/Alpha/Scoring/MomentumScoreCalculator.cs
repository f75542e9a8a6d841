/*
 * Turns weighted features into a 0 to 100 momentum score for one company and date. Weights come
 * from the "weights" object of a parameters JSON. Each positively weighted name is resolved from
 * featuresByName, or derived as the ma50_ma200 ratio, then mapped through a tanh curve to 0 to 100
 * and multiplied by its weight. The score is the weight-normalized sum, clamped, and returned with
 * per-component contributions and a JSON explanation. Any missing positively weighted input makes
 * the result MISSING with confidence 0.2, and absent or unparseable weights give MISSING with
 * confidence 0.1.
 */
using System.Text.Json;
using NorlaVia.Application.Alpha;
using NorlaVia.Infrastructure.Alpha.Features;

namespace NorlaVia.Infrastructure.Alpha.Scoring;

internal static class MomentumScoreCalculator
{
    public const string ScoreType = "momentum";
    public const string ModelName = "momentum_score";
    /// <summary>
    /// Label used in the explanation whenever the registry status is not oos_validated.
    /// </summary>
    public const string HeuristicLabel = "Heurystyka - nie zwalidowany edge";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static AlphaMomentumScoreResult Compute(
        long companyId,
        DateOnly asOfDate,
        long modelRegistryId,
        string modelVersion,
        string registryStatus,
        string parametersJson,
        IReadOnlyDictionary<string, AlphaComputedFeature> featuresByName)
    {
        // Absent or unparseable weights end here, with no contributions and a UTC MinValue
        // AvailableAt.
        var weights = ParseWeights(parametersJson);
        if (weights.Count == 0)
        {
            return MissingResult(
                companyId,
                asOfDate,
                modelRegistryId,
                modelVersion,
                registryStatus,
                "Brak wag w parameters_json.",
                Array.Empty<AlphaScoreContribution>(),
                DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
        }

        var contributions = new List<AlphaScoreContribution>();
        var missingCritical = new List<string>();
        var maxAvailableAt = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        // Stays null until a positive weight is seen, so the later (sumW ?? 0) <= 0 test catches
        // weight maps with only zero or negative entries.
        double? sumW = null;
        double sumWc = 0;

        foreach (var (name, w) in weights)
        {
            // Non-positive weights are skipped entirely and do not appear in contributions.
            if (w <= 0)
            {
                continue;
            }

            sumW = (sumW ?? 0) + w;
            var (raw, avail, missing) = ResolveInput(name, featuresByName);
            // A missing input still counts its weight in sumW and is listed with Missing true. Any
            // single one sends the whole result to the MISSING branch.
            if (missing)
            {
                missingCritical.Add(name);
                contributions.Add(new AlphaScoreContribution(
                    name,
                    null,
                    null,
                    w,
                    0,
                    true));
                continue;
            }

            // The score's AvailableAt is the latest AvailableAt among the inputs that were
            // present.
            if (avail > maxAvailableAt)
            {
                maxAvailableAt = avail;
            }

            // For example, ret_20d of 0.08 gives tanh(1), about 0.7616, so norm is about 88.08.
            // With weight 2 the contribution is about 176.16.
            var norm = NormalizeFeature(name, raw!.Value);
            var c = w * norm;
            sumWc += c;
            contributions.Add(new AlphaScoreContribution(name, raw, norm, w, c, false));
        }

        var label = string.Equals(registryStatus, "oos_validated", StringComparison.OrdinalIgnoreCase)
            ? "Momentum (OOS)"
            : HeuristicLabel;

        // If no input was present, AvailableAt falls back to today's UTC date. DateTime equality
        // ignores Kind, so the UTC MinValue matches here.
        if (missingCritical.Count > 0 || (sumW ?? 0) <= 0)
        {
            var exJson = BuildExplanationJson(label, modelVersion, registryStatus, null, contributions, missingCritical);
            return new AlphaMomentumScoreResult(
                companyId,
                asOfDate,
                false,
                0,
                0.2,
                "MISSING",
                exJson,
                ModelName,
                modelVersion,
                registryStatus,
                modelRegistryId,
                maxAvailableAt == DateTime.MinValue ? DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc) : maxAvailableAt,
                contributions);
        }

        // For example, weights 2 and 1 with norms 88.08 and 50 give (176.16 + 50) / 3, about
        // 75.39. The Clamp keeps the result inside 0 to 100.
        var score = Clamp(sumWc / sumW!.Value, 0, 100);
        // Confidence is 0.75 for oos_validated (case-insensitive) and 0.55 otherwise.
        var conf = string.Equals(registryStatus, "oos_validated", StringComparison.OrdinalIgnoreCase) ? 0.75 : 0.55;
        var explanation = BuildExplanationJson(label, modelVersion, registryStatus, score, contributions, missingCritical);
        return new AlphaMomentumScoreResult(
            companyId,
            asOfDate,
            true,
            score,
            conf,
            "OK",
            explanation,
            ModelName,
            modelVersion,
            registryStatus,
            modelRegistryId,
            maxAvailableAt,
            contributions);
    }

    /// <summary>
    /// Reads numeric members of the root "weights" object. Non-numeric values are skipped, a
    /// repeated key keeps its last value, and malformed JSON yields an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ParseWeights(string parametersJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(parametersJson);
            if (!doc.RootElement.TryGetProperty("weights", out var w) || w.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, double>(StringComparer.Ordinal);
            }

            var map = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var prop in w.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDouble(out var d))
                {
                    map[prop.Name] = d;
                }
            }

            return map;
        }
        catch (JsonException)
        {
            return new Dictionary<string, double>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The ma50_ma200 input is ma_50 / ma_200 - 1, e.g. 105 / 100 - 1 = 0.05, stamped with the
    /// later AvailableAt. It is missing if either average is absent or MISSING, or if ma_200 is
    /// near zero.
    /// </summary>
    private static (double? raw, DateTime availableAt, bool missing) ResolveInput(
        string featureName,
        IReadOnlyDictionary<string, AlphaComputedFeature> all)
    {
        if (string.Equals(featureName, "ma50_ma200", StringComparison.Ordinal))
        {
            if (!all.TryGetValue(AlphaFeatureCatalog.Ma50, out var m50)
                || !all.TryGetValue(AlphaFeatureCatalog.Ma200, out var m200)
                || m50.FeatureValue is null
                || m200.FeatureValue is null
                || string.Equals(m50.Quality, "MISSING", StringComparison.Ordinal)
                || string.Equals(m200.Quality, "MISSING", StringComparison.Ordinal)
                || Math.Abs(m200.FeatureValue.Value) < 1e-12)
            {
                return (null, default, true);
            }

            var avail = m50.AvailableAt > m200.AvailableAt ? m50.AvailableAt : m200.AvailableAt;
            var v = m50.FeatureValue.Value / m200.FeatureValue.Value - 1.0;
            return (v, avail, false);
        }

        if (!all.TryGetValue(featureName, out var f) || f.FeatureValue is null
            || string.Equals(f.Quality, "MISSING", StringComparison.Ordinal))
        {
            return (null, default, true);
        }

        return (f.FeatureValue, f.AvailableAt, false);
    }

    /// <summary>
    /// Maps raw values into 0 to 100 with 0 at 50. A raw value equal to the scale lands near 88.
    /// Volume ratio is centered on 1, so a ratio of 1 gives 50 and a ratio of 2 gives about 88.
    /// Unlisted names use scale 0.15.
    /// </summary>
    private static double NormalizeFeature(string name, double raw)
    {
        var scale = name switch
        {
            AlphaFeatureCatalog.Ret20d => 0.08,
            AlphaFeatureCatalog.Ret60d => 0.15,
            AlphaFeatureCatalog.Ret120d => 0.25,
            AlphaFeatureCatalog.Ret250d => 0.40,
            AlphaFeatureCatalog.RsWig20 => 0.08,
            AlphaFeatureCatalog.RsWig60 => 0.12,
            AlphaFeatureCatalog.RsWig120 => 0.18,
            "ma50_ma200" => 0.08,
            AlphaFeatureCatalog.Dist52wHigh => 0.20,
            AlphaFeatureCatalog.VolumeRatio20 => 1.0,
            _ => 0.15
        };

        var centered = string.Equals(name, AlphaFeatureCatalog.VolumeRatio20, StringComparison.Ordinal)
            ? raw - 1.0
            : raw;
        return 50d + 50d * Math.Tanh(centered / scale);
    }

    /// <summary>
    /// Serializes snake_case keys in a compact form. score is null on the missing path, and each
    /// contribution keeps its raw and normalized values, which are null when missing.
    /// </summary>
    private static string BuildExplanationJson(
        string label,
        string modelVersion,
        string registryStatus,
        double? score,
        IReadOnlyList<AlphaScoreContribution> contributions,
        IReadOnlyList<string> missingCritical)
    {
        var payload = new
        {
            label,
            model = ModelName + "@" + modelVersion,
            registry_status = registryStatus,
            score,
            missing_critical = missingCritical,
            contributions = contributions.Select(c => new
            {
                component = c.Component,
                raw = c.Raw,
                normalized = c.Normalized,
                weight = c.Weight,
                contribution = c.Contribution,
                missing = c.Missing
            })
        };
        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Uses the heuristic label whatever the registry status, and writes empty arrays to the JSON
    /// even though the caller's contributions are still returned on the result.
    /// </summary>
    private static AlphaMomentumScoreResult MissingResult(
        long companyId,
        DateOnly asOfDate,
        long modelRegistryId,
        string modelVersion,
        string registryStatus,
        string message,
        IReadOnlyList<AlphaScoreContribution> contributions,
        DateTime availableAt)
    {
        var json = JsonSerializer.Serialize(new
        {
            label = HeuristicLabel,
            model = ModelName + "@" + modelVersion,
            registry_status = registryStatus,
            score = (double?)null,
            message,
            missing_critical = Array.Empty<string>(),
            contributions = Array.Empty<object>()
        }, JsonOptions);
        return new AlphaMomentumScoreResult(
            companyId,
            asOfDate,
            false,
            0,
            0.1,
            "MISSING",
            json,
            ModelName,
            modelVersion,
            registryStatus,
            modelRegistryId,
            availableAt,
            contributions);
    }

    /// <summary>
    /// A NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}
