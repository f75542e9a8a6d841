using System.Text.Json;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Scoring;

/// <summary>
/// Risk 0–100, where higher means riskier, built from weights 0.45, 0.30 and 0.25, which sum to 1.
/// Only vol_20d is required.
/// </summary>
internal static class RiskScoreCalculator
{
    public const string ScoreType = "risk";
    public const string ModelName = "risk_score";

    public static (bool Ok, double Value, string Explain, IReadOnlyList<AlphaScoreContribution> Contributions) Compute(
        double? vol20d,
        double? avgTurnover20d,
        double? leverage)
    {
        if (vol20d is null)
        {
            return (false, 0, "{\"status\":\"MISSING\",\"reason\":\"brak vol_20d\"}", Array.Empty<AlphaScoreContribution>());
        }

        // Daily volatility of 0.025 gives 0.5, and 0.05 or more saturates at 1.
        var volRisk = Clamp01(vol20d.Value / 0.05);                                   // 0..5% zmienności
        // Log scale: a turnover of 1e5 gives 1 − 5/7 ≈ 0.29. Missing turnover counts as 0.7 and
        // missing leverage as 0.5, and both are flagged missing.
        var liqRisk = avgTurnover20d is null ? 0.7 : Clamp01(1.0 - Math.Log10(Math.Max(avgTurnover20d.Value, 1.0)) / 7.0); // 1e0..1e7 → 1..0
        var levRisk = leverage is null ? 0.5 : Clamp01(leverage.Value / 2.0);         // 0..2x

        var score = 100.0 * (0.45 * volRisk + 0.30 * liqRisk + 0.25 * levRisk);

        var contributions = new List<AlphaScoreContribution>
        {
            new("vol_20d", vol20d, volRisk, 0.45, 0.45 * volRisk, false),
            new("liquidity", avgTurnover20d, liqRisk, 0.30, 0.30 * liqRisk, avgTurnover20d is null),
            new("leverage", leverage, levRisk, 0.25, 0.25 * levRisk, leverage is null)
        };

        return (true, score, JsonSerializer.Serialize(new { score, description = "Ryzyko rośnie przy wysokiej zmienności, dźwigni i niskiej płynności" }), contributions);
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);
}
