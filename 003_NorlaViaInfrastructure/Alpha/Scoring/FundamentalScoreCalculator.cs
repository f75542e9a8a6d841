using System.Text.Json;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Scoring;

internal static class FundamentalScoreCalculator
{
    public const string ScoreType = "fundamental";
    public const string ModelName = "fundamental_score";

    // Fundamentals stay soft only until the point-in-time spike passes.
    public static bool PitSpikePassed => false;

    public static (bool Ok, double Value, string Explain, IReadOnlyList<AlphaScoreContribution> Contributions) Compute(
        double? revenueGrowthYoY,
        double? revenueGrowthYoYPrev,
        double? roe,
        double? netMargin,
        double? debtToEquity)
    {
        // While PitSpikePassed is false, Compute always returns MISSING; the scoring formula lives
        // in ComputeCore.
        if (!PitSpikePassed)
        {
            return (false, 0, "{\"status\":\"MISSING\",\"reason\":\"PIT fundamentals spike FAIL — Fund soft only\"}", Array.Empty<AlphaScoreContribution>());
        }

        return ComputeCore(revenueGrowthYoY, revenueGrowthYoYPrev, roe, netMargin, debtToEquity);
    }

    internal static (bool Ok, double Value, string Explain, IReadOnlyList<AlphaScoreContribution> Contributions) ComputeCore(
        double? revenueGrowthYoY,
        double? revenueGrowthYoYPrev,
        double? roe,
        double? netMargin,
        double? debtToEquity)
    {
        // Revenue growth and ROE are required. The other inputs fall back to fixed values and are
        // flagged as imputed.
        if (revenueGrowthYoY is null || roe is null)
        {
            return (false, 0, "{\"status\":\"MISSING\",\"reason\":\"brak krytycznych fundamentów\"}", Array.Empty<AlphaScoreContribution>());
        }

        var growthNorm = NormalizeGrowth(revenueGrowthYoY.Value);
        var accelBonus = AccelerationBonus(revenueGrowthYoY.Value, revenueGrowthYoYPrev);
        var roeNorm = Clamp01((roe.Value + 0.05) / 0.25);                  // -5%..20% → 0..1
        var marginNorm = Clamp01((netMargin ?? 0) / 0.20);                 // 0..20%
        var balanceNorm = debtToEquity is null ? 0.5 : Clamp01(1.0 - debtToEquity.Value / 2.0); // D/E 0..2

        // The weights sum to 1.0, so the score spans 0..100. Example: growth 10% → 0.5, previous
        // 5% → 0.75, ROE 15% → 0.8, margin 10% → 0.5, D/E 1 → 0.5, giving 62.5.
        var score = 100.0 * (0.30 * growthNorm + 0.20 * accelBonus + 0.25 * roeNorm + 0.15 * marginNorm + 0.10 * balanceNorm);

        var contributions = new List<AlphaScoreContribution>
        {
            new("growth", revenueGrowthYoY, growthNorm, 0.30, 0.30 * growthNorm, false),
            new("acceleration", revenueGrowthYoYPrev, accelBonus, 0.20, 0.20 * accelBonus, revenueGrowthYoYPrev is null),
            new("roe", roe, roeNorm, 0.25, 0.25 * roeNorm, false),
            new("margin", netMargin, marginNorm, 0.15, 0.15 * marginNorm, netMargin is null),
            new("balance", debtToEquity, balanceNorm, 0.10, 0.10 * balanceNorm, debtToEquity is null)
        };

        var labels = JsonSerializer.Serialize(new { score, labels = contributions.Select(c => c.Component) });

        return (true, score, labels, contributions);
    }

    private static double AccelerationBonus(double gNow, double? gPrev)
    {
        if (gPrev is null)
            return NormalizeGrowth(gNow) * 0.5; // brak historii → połowa z growth

        // Example: growth of 10% now against 5% before gives delta 0.05 and a bonus of 0.75.
        var delta = gNow - gPrev.Value;

        // delta -10%..+10% → 0..1
        return Clamp01(0.5 + delta / 0.20);
    }

    private static double NormalizeGrowth(double g) => Clamp01((g + 0.10) / 0.40); // -10%..30% → 0..1

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);
}
