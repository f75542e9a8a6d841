/*
 * Checks two rule sets that need no database. The first is the opportunity status rules, which
 * turn a momentum score, a confidence, a data quality flag, liquidity, holding and a thesis-break
 * flag into a status plus a JSON list of reasons. The second is the backtest helpers that pick a
 * fill price and apply trading costs. Most status cases use the thresholds parsed from null, while
 * one test shows how a partial JSON overrides them. Fill cases pass small lookup functions that
 * know exactly one open and one close.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Infrastructure.Alpha.Backtest;
using NorlaVia.Infrastructure.Alpha.Status;

namespace NorlaVia.Tests.Alpha;

/// <summary>Reguły statusu okazji (AlphaOpportunityStatusService) oraz wykonanie i koszty backtestu (AlphaBacktestService).</summary>
public sealed class AlphaStatusAndFillTests
{
    /// <summary>
    /// Each row follows one rule path. A missing score, or confidence 0.30 even at score 80, gives
    /// IGNORE. Unheld scores climb from IGNORE through WATCH and ANALYZE to BUY_ZONE. An illiquid
    /// buy-zone score drops back to ANALYZE. Held positions get EXIT, REDUCE or HOLD. A thesis
    /// break beats a score of 90: EXIT when held, IGNORE when not.
    /// </summary>
    [Theory]
    [InlineData(null, 0.55, "MISSING", true, false, false, "IGNORE", "momentum_missing")]
    [InlineData(80.0, 0.30, "OK", true, false, false, "IGNORE", "low_confidence")]
    [InlineData(30.0, 0.55, "OK", true, false, false, "IGNORE", "below_ignore")]
    [InlineData(40.0, 0.55, "OK", true, false, false, "WATCH", "below_watch")]
    [InlineData(60.0, 0.55, "OK", true, false, false, "ANALYZE", "below_analyze")]
    [InlineData(70.0, 0.55, "OK", true, false, false, "BUY_ZONE", "buy_zone")]
    [InlineData(70.0, 0.55, "OK", false, false, false, "ANALYZE", "buy_zone_blocked_illiquid")]
    [InlineData(35.0, 0.55, "OK", true, true, false, "EXIT", "held_below_exit")]
    [InlineData(50.0, 0.55, "OK", true, true, false, "REDUCE", "held_below_reduce")]
    [InlineData(60.0, 0.55, "OK", true, true, false, "HOLD", "held_ok")]
    [InlineData(90.0, 0.55, "OK", true, true, true, "EXIT", "thesis_break")]
    [InlineData(90.0, 0.55, "OK", true, false, true, "IGNORE", "thesis_break")]
    public void Opportunity_status_follows_the_default_thresholds(
        double? score, double confidence, string quality, bool liquid, bool held, bool thesisBreak, string expected, string reason)
    {
        // Evaluate returns a tuple of the status and a reason JSON. ParseThresholds(null) gives
        // the default thresholds.
        var (status, reasonJson) = OpportunityStatusRules.Evaluate(
            new AlphaOpportunityStatusInput(score, confidence, quality, liquid, held, thesisBreak),
            OpportunityStatusRules.ParseThresholds(null));

        Assert.Equal(expected, status);
        // This is a text match, so it passes only when the reasons array holds exactly this one
        // code.
        Assert.Contains($"\"reasons\":[\"{reason}\"]", reasonJson);
    }

    [Fact]
    public void Thresholds_come_from_the_model_parameters_and_fall_back_to_the_defaults()
    {
        // Only analyze_below and require_liquidity are set here; every other threshold keeps its
        // default.
        var custom = OpportunityStatusRules.ParseThresholds("""{"thresholds":{"analyze_below":80,"require_liquidity":false}}""");
        var input = new AlphaOpportunityStatusInput(85, 0.55, "OK", IsLiquid: false, IsHeld: false);

        // Because require_liquidity is false, the illiquid input still reaches BUY_ZONE at 85. A
        // score of 70 now falls below the raised analyze_below of 80, so it gets ANALYZE.
        Assert.Equal("BUY_ZONE", OpportunityStatusRules.Evaluate(input, custom).Status);
        Assert.Equal("ANALYZE", OpportunityStatusRules.Evaluate(input with { MomentumScore = 70 }, custom).Status);
        Assert.Equal(35, custom.IgnoreBelow);
        // Unparseable JSON yields the same Default instance, not just an equal copy, because
        // Assert.Same checks reference identity.
        Assert.Same(OpportunityStatusRules.Thresholds.Default, OpportunityStatusRules.ParseThresholds("{broken"));
    }

    // Piątek 2026-12-04; poniedziałek 12-07 ma notowanie, 12-08 nie.
    private static readonly DateOnly Friday = new(2026, 12, 4);

    /// <summary>
    /// Only the Monday three days after the Friday has an open, at 101; the weekend days and every
    /// later day have none.
    /// </summary>
    private static double? OpenOn(DateOnly day) => day == Friday.AddDays(3) ? 101 : null;

    /// <summary>
    /// Only the Friday itself has a close, at 99.
    /// </summary>
    private static double? CloseOn(DateOnly day) => day == Friday ? 99 : null;

    /// <summary>
    /// A NEXT_OPEN decision on Friday passes over the weekend and fills Monday at 101. A decision
    /// on Tuesday finds nothing and reports the next day with price 0. SAME_CLOSE fills on the
    /// decision day when a close exists, and otherwise fails on that same day.
    /// </summary>
    [Theory]
    [InlineData("NEXT_OPEN", 0, true, 3, 101.0)]
    [InlineData("NEXT_OPEN", 4, false, 5, 0.0)]
    [InlineData("SAME_CLOSE", 0, true, 0, 99.0)]
    [InlineData("SAME_CLOSE", 1, false, 1, 0.0)]
    public void Fill_takes_the_next_open_or_the_same_close(string assumption, int decisionOffset, bool filled, int fillOffset, double price)
    {
        // The fill date, raw price and gap value all come back through out parameters.
        var ok = FillEngine.TryResolveFillPrice(assumption, Friday.AddDays(decisionOffset), OpenOn, CloseOn, out var fillDate, out var raw, out var gap);

        Assert.Equal((filled, Friday.AddDays(fillOffset), price), (ok, fillDate, raw));
        // gap is null exactly when a fill was found.
        Assert.Equal(filled, gap is null);
    }

    /// <summary>
    /// In the first row, price 100 moves 20 bps against a buyer to 100.2: the 15 bps half-spread
    /// plus 5 more. The fee is then 10 bps of 100 × 100.2, which is 10.02. With turnover 100,000
    /// the half-spread becomes 55 bps, giving 100.6. A one-unit sell at 99.8 would owe only about
    /// 0.1 at 10 bps, yet the fee is 5.0.
    /// </summary>
    [Theory]
    [InlineData("BUY", 100, null, 1.0, 100.2, 10.02, 15)]
    [InlineData("BUY", 100, 100_000.0, 1.0, 100.6, 10.06, 55)]
    [InlineData("SELL", 1, null, 1.0, 99.8, 5.0, 15)]
    public void Cost_model_adds_spread_slippage_and_commission_against_the_trade(
        string side, double qty, double? turnover, double stress, double price, double fee, double halfSpread)
    {
        // Only the stress multiplier is set; commission, spread and the other costs keep the
        // record's defaults.
        var model = new AlphaCostModelParams(StressMultiplier: stress);

        var quote = side == "BUY"
            ? BacktestCostModel.ApplyBuy(100, qty, model, turnover)
            : BacktestCostModel.ApplySell(100, qty, model, turnover);

        // Price and fee are rounded to 6 places to absorb floating-point error before the tuple
        // comparison.
        Assert.Equal((price, fee, halfSpread), (Math.Round(quote.EffectivePrice, 6), Math.Round(quote.Fee, 6), quote.HalfSpreadUsedBps));
    }

    [Fact]
    public void Official_backtest_refuses_a_cost_free_model()
    {
        var free = new AlphaCostModelParams(CommissionBps: 0, HalfSpreadBps: 0);

        // The same zero-cost model throws in "official" mode but passes in "research" mode, and
        // the default parameters pass official mode.
        Assert.Throws<InvalidOperationException>(() => BacktestCostModel.EnsureOfficialCostsAllowed(free, "official"));
        BacktestCostModel.EnsureOfficialCostsAllowed(free, "research");
        BacktestCostModel.EnsureOfficialCostsAllowed(new AlphaCostModelParams(), "official");
    }
}
