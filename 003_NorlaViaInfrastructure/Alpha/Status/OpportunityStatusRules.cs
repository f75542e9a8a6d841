using System.Text.Json;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Status;

/// <summary>
/// Maps a momentum score, confidence, liquidity and holding state to IGNORE, WATCH, ANALYZE,
/// BUY_ZONE, HOLD, REDUCE or EXIT.
/// </summary>
internal static class OpportunityStatusRules
{
    public const string ModelName = "opportunity_status";
    public const string RuleVersion = "opportunity_status_v0.1";

    /// <summary>
    /// Each threshold falls back to its default on its own when absent or non-numeric. Empty or
    /// invalid JSON, or a missing "thresholds" object, gives all defaults.
    /// </summary>
    public static Thresholds ParseThresholds(string? parametersJson)
    {
        if (string.IsNullOrWhiteSpace(parametersJson))
            return Thresholds.Default;

        try
        {
            using var document = JsonDocument.Parse(parametersJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("thresholds", out var thresholds) ||
                thresholds.ValueKind != JsonValueKind.Object)
            {
                return Thresholds.Default;
            }

            // require_liquidity is honoured only as a JSON boolean; strings such as "true" fall
            // back to the default.
            return new Thresholds(
                Read(thresholds, "ignore_below", Thresholds.Default.IgnoreBelow),
                Read(thresholds, "watch_below", Thresholds.Default.WatchBelow),
                Read(thresholds, "analyze_below", Thresholds.Default.AnalyzeBelow),
                Read(thresholds, "buy_zone_from", Thresholds.Default.BuyZoneFrom),
                Read(thresholds, "min_confidence", Thresholds.Default.MinConfidence),
                Read(thresholds, "reduce_below", Thresholds.Default.ReduceBelow),
                Read(thresholds, "exit_below", Thresholds.Default.ExitBelow),
                thresholds.TryGetProperty("require_liquidity", out var rawLiquidity)
                    && rawLiquidity.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? rawLiquidity.GetBoolean()
                    : Thresholds.Default.RequireLiquidity);
        }
        catch (JsonException)
        {
            return Thresholds.Default;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: a thesis break first, then missing momentum, then confidence,
    /// then the score bands. A held position with missing momentum or low confidence therefore
    /// becomes IGNORE, not HOLD.
    /// </summary>
    public static (string Status, string Reason) Evaluate(
        AlphaOpportunityStatusInput input,
        Thresholds thresholds,
        string ruleVersion = RuleVersion)
    {
        var reasons = new List<string>();

        if (input.ThesisBreak)
        {
            var status = input.IsHeld ? "EXIT" : "IGNORE";
            reasons.Add("thesis_break");
            return (status, BuildReason(status, input, thresholds, reasons, ruleVersion));
        }

        if (!input.MomentumScore.HasValue ||
            string.Equals(input.MomentumQuality, "MISSING", StringComparison.Ordinal))
        {
            reasons.Add("momentum_missing");
            return ("IGNORE", BuildReason("IGNORE", input, thresholds, reasons, ruleVersion));
        }

        // A null confidence counts as below the minimum.
        if (!input.Confidence.HasValue || input.Confidence.Value < thresholds.MinConfidence)
        {
            reasons.Add("low_confidence");
            return ("IGNORE", BuildReason("IGNORE", input, thresholds, reasons, ruleVersion));
        }

        var score = input.MomentumScore.Value;
        if (input.IsHeld)
        {
            // The exit check comes before reduce. With the defaults (40, 55), a score of 30 gives
            // EXIT, 45 gives REDUCE and 55 gives HOLD.
            if (score < thresholds.ExitBelow)
            {
                reasons.Add("held_below_exit");
                return ("EXIT", BuildReason("EXIT", input, thresholds, reasons, ruleVersion));
            }

            if (score < thresholds.ReduceBelow)
            {
                reasons.Add("held_below_reduce");
                return ("REDUCE", BuildReason("REDUCE", input, thresholds, reasons, ruleVersion));
            }

            reasons.Add("held_ok");
            return ("HOLD", BuildReason("HOLD", input, thresholds, reasons, ruleVersion));
        }

        if (score < thresholds.IgnoreBelow)
        {
            reasons.Add("below_ignore");
            return ("IGNORE", BuildReason("IGNORE", input, thresholds, reasons, ruleVersion));
        }

        if (score < thresholds.WatchBelow)
        {
            reasons.Add("below_watch");
            return ("WATCH", BuildReason("WATCH", input, thresholds, reasons, ruleVersion));
        }

        // BUY_ZONE needs the score to reach both AnalyzeBelow and BuyZoneFrom. With the defaults
        // of 65, a score of 64.9 gives ANALYZE and 65 gives BUY_ZONE.
        if (score < thresholds.AnalyzeBelow || score < thresholds.BuyZoneFrom)
        {
            reasons.Add("below_analyze");
            return ("ANALYZE", BuildReason("ANALYZE", input, thresholds, reasons, ruleVersion));
        }

        // An illiquid name that qualifies on score stays ANALYZE, with its own reason code.
        if (thresholds.RequireLiquidity && !input.IsLiquid)
        {
            reasons.Add("buy_zone_blocked_illiquid");
            return ("ANALYZE", BuildReason("ANALYZE", input, thresholds, reasons, ruleVersion));
        }

        reasons.Add("buy_zone");
        return ("BUY_ZONE", BuildReason("BUY_ZONE", input, thresholds, reasons, ruleVersion));
    }

    private static double Read(JsonElement obj, string name, double fallback)
    {
        if (!obj.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var value))
            return fallback;

        return value;
    }

    /// <summary>
    /// Echoes every input and threshold so the decision can be re-derived from the stored reason
    /// alone.
    /// </summary>
    private static string BuildReason(
        string status,
        AlphaOpportunityStatusInput input,
        Thresholds thresholds,
        IReadOnlyList<string> reasons,
        string ruleVersion)
    {
        return JsonSerializer.Serialize(new
        {
            status,
            rule_version = ruleVersion,
            reasons,
            inputs = new
            {
                score = input.MomentumScore,
                confidence = input.Confidence,
                quality = input.MomentumQuality,
                is_liquid = input.IsLiquid,
                is_held = input.IsHeld,
                thesis_break = input.ThesisBreak
            },
            thresholds = new
            {
                ignore_below = thresholds.IgnoreBelow,
                watch_below = thresholds.WatchBelow,
                analyze_below = thresholds.AnalyzeBelow,
                buy_zone_from = thresholds.BuyZoneFrom,
                min_confidence = thresholds.MinConfidence,
                reduce_below = thresholds.ReduceBelow,
                exit_below = thresholds.ExitBelow,
                require_liquidity = thresholds.RequireLiquidity
            }
        }, JsonOptions);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// The band checks assume IgnoreBelow ≤ WatchBelow ≤ AnalyzeBelow and ExitBelow ≤ ReduceBelow.
    /// The order is not checked, and with other values the earlier check wins.
    /// </summary>
    public sealed record Thresholds(
        double IgnoreBelow,
        double WatchBelow,
        double AnalyzeBelow,
        double BuyZoneFrom,
        double MinConfidence,
        double ReduceBelow,
        double ExitBelow,
        bool RequireLiquidity)
    {
        public static Thresholds Default { get; } = new(35, 50, 65, 65, 0.4, 55, 40, true);
    }
}
