/*
 * Decides when a position's last price has fallen far enough below its average cost to raise a
 * loss alert. A threshold percentage comes from a global setting and an optional per-portfolio
 * override, clamped to 0.1–99. IsBreached then tests a price against that threshold, and
 * ComputeDropPctFromAvg reports the actual drop.
 */
namespace NorlaVia.Application.Invest;

public sealed record PositionLossAlertItem(
    int PortfolioId,
    string PortfolioName,
    int InstrumentId,
    string Symbol,
    string InstrumentName,
    decimal AvgCost,
    decimal LastPrice,
    decimal DropPctFromAvg,
    decimal ThresholdPct);

public sealed record PositionLossAlertReminder(
    IReadOnlyList<PositionLossAlertItem> Alerts,
    string Message);

public static class PositionLossAlertRules
{
    public const decimal DefaultDropPct = 10m;
    public const decimal MinDropPct = 0.1m;
    public const decimal MaxDropPct = 99m;

    /// <summary>
    /// Rounds to two decimals before clamping, so 0.125 becomes 0.13 and 120 becomes 99.
    /// </summary>
    public static decimal ClampDropPct(decimal dropPct)
    {
        var rounded = Math.Round(dropPct, 2, MidpointRounding.AwayFromZero);
        return Math.Clamp(rounded, MinDropPct, MaxDropPct);
    }

    /// <summary>
    /// Effective threshold for one portfolio; returns null when alerts are disabled globally or by the override.
    /// </summary>
    public static decimal? ResolveEffectiveDropPct(
        bool globalEnabled,
        decimal globalDefaultDropPct,
        bool? overrideEnabled,
        decimal? overrideDropPct)
    {
        if (!globalEnabled)
            return null;

        // A null override follows the global switch; only an explicit false turns alerts off here.
        if (overrideEnabled == false)
            return null;

        // An override percentage applies even when the override flag is null.
        return ClampDropPct(overrideDropPct ?? globalDefaultDropPct);
    }

    public static decimal? ComputeDropPctFromAvg(decimal avgCost, decimal? lastPrice)
    {
        if (avgCost <= 0m || lastPrice is null or <= 0m)
            return null;

        // A loss gives a positive value, so avgCost 50 and lastPrice 45 give 10.00; a gain gives a
        // negative value.
        var drop = (avgCost - lastPrice.Value) / avgCost * 100m;
        return Math.Round(drop, 2, MidpointRounding.AwayFromZero);
    }

    public static bool IsBreached(decimal avgCost, decimal? lastPrice, decimal thresholdDropPct)
    {
        if (avgCost <= 0m || lastPrice is null or <= 0m || thresholdDropPct <= 0m)
            return false;

        // Compares against a price floor rather than the rounded drop: avgCost 50 and threshold 10
        // give a floor of 45, so a price of 45 counts as breached.
        var threshold = avgCost * (1m - thresholdDropPct / 100m);
        return lastPrice.Value <= threshold;
    }
}
