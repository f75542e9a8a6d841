/*
 * Prices simulated fills by moving the raw price against the trader by half spread plus slippage.
 * Both are in basis points and scaled by the stress multiplier, and a commission with a minimum is
 * charged on top. An extra half spread applies when 20-day turnover is below the illiquidity
 * threshold.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Backtest;

internal static class BacktestCostModel
{
    /// <summary>
    /// Only 'official' runs, matched case-insensitively, are checked; they fail when commission and
    /// half spread are both zero or negative, and one positive cost is enough to pass.
    /// </summary>
    public static void EnsureOfficialCostsAllowed(AlphaCostModelParams model, string status)
    {
        if (!string.Equals(status, "official", StringComparison.OrdinalIgnoreCase))
            return;

        if (model.CommissionBps <= 0 && model.HalfSpreadBps <= 0)
            throw new InvalidOperationException("Official backtest odrzuca zerowe koszty (commission_bps i half_spread_bps).");
    }

    public static AlphaFillQuote ApplyBuy(
        double rawPrice,
        double notionalQty,
        AlphaCostModelParams model,
        double? avgTurnover20d = null)
    {
        // Example: raw 100, half spread 5, slippage 3, stress 1 gives 100 × 1.0008 = 100.08.
        var halfSpread = EffectiveHalfSpreadBps(model, avgTurnover20d) * model.StressMultiplier;
        var slip = model.SlippageBps * model.StressMultiplier;
        var pxAdj = rawPrice * (1.0 + (halfSpread + slip) / 10_000.0);
        var commission = Commission(pxAdj * notionalQty, model);
        return new AlphaFillQuote(rawPrice, Round(pxAdj), Round(commission), halfSpread);
    }

    public static AlphaFillQuote ApplySell(
        double rawPrice,
        double notionalQty,
        AlphaCostModelParams model,
        double? avgTurnover20d = null)
    {
        var halfSpread = EffectiveHalfSpreadBps(model, avgTurnover20d) * model.StressMultiplier;
        var slip = model.SlippageBps * model.StressMultiplier;
        var pxAdj = rawPrice * (1.0 - (halfSpread + slip) / 10_000.0);
        var commission = Commission(pxAdj * notionalQty, model);
        // The sell price is floored at 0.01 so large costs cannot drive it to zero or below;
        // commission uses the unfloored price.
        return new AlphaFillQuote(rawPrice, Round(Math.Max(pxAdj, 0.01)), Round(commission), halfSpread);
    }

    public static string ToJson(AlphaCostModelParams model) =>
        System.Text.Json.JsonSerializer.Serialize(model);

    private static double EffectiveHalfSpreadBps(AlphaCostModelParams model, double? avgTurnover20d)
    {
        var halfSpread = model.HalfSpreadBps;
        if (avgTurnover20d is not null && avgTurnover20d < model.IlliquidTurnover20dThresholdPln)
            halfSpread += model.ExtraHalfSpreadBps;
        return halfSpread;
    }

    /// <summary>
    /// Example: notional 1000.8 at 10 bps gives 1.0008, so a 5 PLN minimum wins; stress scales both
    /// the rate and the minimum.
    /// </summary>
    private static double Commission(double notional, AlphaCostModelParams model) =>
        Math.Max(Math.Abs(notional) * (model.CommissionBps / 10_000.0) * model.StressMultiplier, model.CommissionMinPln * model.StressMultiplier);

    private static double Round(double v) => Math.Round(v, 6, MidpointRounding.AwayFromZero);
}
