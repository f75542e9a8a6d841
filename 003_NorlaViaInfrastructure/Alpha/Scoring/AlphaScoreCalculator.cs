using System.Text.Json;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Scoring;

internal static class AlphaScoreCalculator
{
    public const string ScoreType = "alpha";
    public const string ModelName = "alpha_score";

    public static (bool Ok, double Value, string Explain, IReadOnlyList<AlphaScoreContribution> Contributions) Compute(
        string parametersJson,
        double? momentum,
        double? fundamental,
        double? risk)
    {
        // Weights are normalized to sum to 1 before use.
        var (wm, wf, wr) = Parse(parametersJson);

        // Momentum and risk are required; fundamental may be absent.
        if (momentum is null || risk is null)
        {
            return (false, 0, "{\"status\":\"MISSING\",\"reason\":\"wymagane momentum+risk\"}", Array.Empty<AlphaScoreContribution>());
        }

        // Risk is inverted so higher risk lowers the score. Inputs are divided by 100, so they are
        // treated as 0..100 points.
        var riskInverted = 100.0 - risk.Value;
        // A missing fundamental counts as a neutral 50 and is flagged as imputed in its
        // contribution.
        var fundSafe = fundamental ?? 50.0;
        var fundAvailable = fundamental is not null;

        // Example with default weights: momentum 70, no fundamental, risk 40 gives 0.45·70 +
        // 0.35·50 + 0.20·60 = 61.
        var score = wm * momentum.Value + wf * fundSafe + wr * riskInverted;

        var contributions = new List<AlphaScoreContribution>
        {
            new("momentum", momentum, momentum / 100.0, wm, wm * momentum.Value, false),
            new("fundamental", fundamental, fundSafe / 100.0, wf, wf * fundSafe, !fundAvailable),
            new("risk_inverted", risk, riskInverted / 100.0, wr, wr * riskInverted, false)
        };

        var labels = JsonSerializer.Serialize(new
        {
            warning = "Heurystyka — nie zwalidowany edge", source = "heuristic",
            score, w_momentum = wm, w_fundamental = wf, w_risk = wr,
            validation = "Nie-OOS"
        });

        return (true, score, labels, contributions);
    }

    private static (double M, double F, double R) Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing keys take defaults before normalization. Example: {"w_momentum":0.9} gives
            // 0.9, 0.35 and 0.20, each divided by 1.45.
            var m = root.TryGetProperty("w_momentum", out var vm) ? vm.GetDouble() : 0.45;
            var f = root.TryGetProperty("w_fundamental", out var vf) ? vf.GetDouble() : 0.35;
            var r = root.TryGetProperty("w_risk", out var vr) ? vr.GetDouble() : 0.20;

            var sum = m + f + r;

            // A non-positive sum falls back to the default weights instead of dividing by zero or
            // a negative.
            if (sum <= 0)
            {
                return (0.45, 0.35, 0.20);
            }

            return (m / sum, f / sum, r / sum);
        }
        catch (JsonException)
        {
            return (0.45, 0.35, 0.20);
        }
    }
}
