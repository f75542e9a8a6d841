/*
 * The tests call AlphaFeatureEngine and the momentum, risk, fundamental and alpha score
 * calculators directly on hand-built inputs. They compare the results with values worked out by
 * hand. The feature tests check the as-of cut-off, the window lengths and MISSING marks for short
 * history. The score tests check weighting, confidence by registry status, missing inputs and
 * fallbacks for bad parameters.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Infrastructure.Alpha.Features;
using NorlaVia.Infrastructure.Alpha.Scoring;

namespace NorlaVia.Tests.Alpha;

/// <summary>Silnik cech i kalkulatory scorów wywoływane tak jak w AlphaFeatureService, AlphaScoringService i karcie spółki.</summary>
public sealed class AlphaFeatureAndScoreTests
{
    private static readonly DateOnly Day0 = new(2026, 1, 1);

    /// <summary>
    /// Bar i falls on Day0 plus i days, is stamped 17:00 UTC that day and has a volume of 1000
    /// unless given otherwise. The other prices are derived from adjClose.
    /// </summary>
    private static List<AlphaBarPoint> Bars(int count, Func<int, double> adjClose, Func<int, double>? volume = null) =>
        Enumerable.Range(0, count).Select(i => new AlphaBarPoint(
            Day0.AddDays(i), adjClose(i), adjClose(i) + 1, adjClose(i) - 1, 2 * adjClose(i), adjClose(i), volume?.Invoke(i) ?? 1000,
            DateTime.SpecifyKind(Day0.AddDays(i).ToDateTime(new TimeOnly(17, 0)), DateTimeKind.Utc))).ToList();

    [Fact]
    public void Features_use_the_adjusted_close_up_to_the_as_of_date_and_mark_short_history_missing()
    {
        // Days 0 to 29 rise from 100 to 129. Days 30 to 34 jump to 500 but come after the as-of
        // day 29, so they must not affect any feature. Volume spikes to 3000 on day 29.
        var company = Bars(35, i => i < 30 ? 100 + i : 500, i => i == 29 ? 3000 : 1000);
        var wig = Bars(30, i => 1000 + 2 * i);

        var features = AlphaFeatureEngine.ComputeAsOf(Day0.AddDays(29), company, wig).ToDictionary(x => x.FeatureName);

        Assert.Equal(AlphaFeatureCatalog.All, features.Keys);
        // The adjusted close of 129 on day 29 is divided by 109 on day 9, twenty bars earlier.
        Assert.Equal(129d / 109 - 1, features["ret_20d"].FeatureValue!.Value, 12);
        Assert.Equal(company[29].AvailableAt, features["ret_20d"].AvailableAt);
        // The mean of the 20 closes 110 to 129 is 119.5. With only gains, rsi_14 is 100.
        Assert.Equal(119.5, features["ma_20"].FeatureValue!.Value, 12);
        Assert.Equal(100d, features["rsi_14"].FeatureValue);
        // The WIG series is 1000 + 2i, giving 1058 on day 29 and 1018 on day 9. The company's
        // 20-day ratio is divided by the WIG's.
        Assert.Equal((129d / 109) / (1058d / 1018) - 1, features["rs_wig_20"].FeatureValue!.Value, 12);
        // The 20 volumes on days 10 to 29 average (19·1000 + 3000) / 20 = 1100.
        Assert.Equal(3000d / 1100, features["volume_ratio_20"].FeatureValue!.Value, 12);
        Assert.Equal(1d, features["abnormal_volume"].FeatureValue);
        // Thirty bars are too few for these windows, so each is null and marked MISSING.
        Assert.All(["ret_60d", "ma_200", "rs_wig_60"], name =>
            Assert.Equal((null, "MISSING"), (features[name].FeatureValue, features[name].Quality)));
    }

    [Fact]
    public void Volatility_is_the_sample_deviation_of_daily_returns()
    {
        var prices = new double[21];
        prices[0] = 100;
        for (var i = 1; i < prices.Length; i++)
        {
            // Alternating +10% and −10% steps give daily returns of ±0.1 with a mean of 0. Each
            // squared deviation is 0.01, so over 20 returns the sample variance is 20·0.01/19.
            prices[i] = prices[i - 1] * (i % 2 == 1 ? 1.1 : 0.9);
        }

        var bars = Bars(21, i => prices[i]);

        var vol = AlphaFeatureEngine.ComputeAsOf(Day0.AddDays(20), bars, []).Single(x => x.FeatureName == "vol_20d");

        Assert.Equal(Math.Sqrt(20 * 0.01 / 19), vol.FeatureValue!.Value, 9);
    }

    private const string SeedMomentumWeights = """{"weights":{"ret_20d":0.25,"ret_60d":0.25,"ret_120d":0.2,"ret_250d":0.15,"rs_wig_60":0.15}}""";

    /// <summary>
    /// All five features are OK with value 0 except ret_20d. ret_60d becomes available on 4
    /// December and the rest on 3 December, so the score takes the latest time, as asserted below.
    /// </summary>
    private static Dictionary<string, AlphaComputedFeature> Features(double ret20, params string[] missing) =>
        new[] { "ret_20d", "ret_60d", "ret_120d", "ret_250d", "rs_wig_60" }.ToDictionary(
            name => name,
            name => missing.Contains(name)
                ? new AlphaComputedFeature(name, null, DateTime.UnixEpoch, "MISSING", null)
                : new AlphaComputedFeature(name, name == "ret_20d" ? ret20 : 0, new DateTime(2026, 12, name == "ret_60d" ? 4 : 3, 17, 0, 0, DateTimeKind.Utc), "OK", 1));

    [Theory]
    [InlineData("heuristic", 0.08, 59.5199, 0.55)]
    [InlineData("oos_validated", -0.08, 40.4801, 0.75)]
    public void Momentum_score_is_the_weighted_mean_of_normalised_features(string registryStatus, double ret20, double expected, double confidence)
    {
        var result = MomentumScoreCalculator.Compute(7, Day0, 3, "v0.1.0", registryStatus, SeedMomentumWeights, Features(ret20));

        Assert.True(result.HasScore);
        Assert.Equal(("OK", confidence), (result.Quality, result.Confidence));
        Assert.Equal(expected, result.ScoreValue, 4);
        Assert.Equal(new DateTime(2026, 12, 4, 17, 0, 0, DateTimeKind.Utc), result.AvailableAt);
    }

    [Fact]
    public void Momentum_score_is_missing_without_a_weighted_feature_or_without_weights()
    {
        // Missing ret_250d, which has a weight, blocks the score and is listed under
        // missing_critical. Parameters without "weights" also give MISSING, with "Brak wag" in the
        // explanation.
        var missingFeature = MomentumScoreCalculator.Compute(7, Day0, 3, "v0.1.0", "heuristic", SeedMomentumWeights, Features(0.1, "ret_250d"));
        var noWeights = MomentumScoreCalculator.Compute(7, Day0, 3, "v0.1.0", "heuristic", """{"note":"x"}""", Features(0.1));

        Assert.Equal((false, "MISSING"), (missingFeature.HasScore, missingFeature.Quality));
        Assert.Contains("\"missing_critical\":[\"ret_250d\"]", missingFeature.ExplanationJson);
        Assert.Equal((false, "MISSING"), (noWeights.HasScore, noWeights.Quality));
        Assert.Contains("Brak wag", noWeights.ExplanationJson);
    }

    [Theory]
    [InlineData(null, 1e7, null, false, 0)]
    [InlineData(0.05, 1e7, null, true, 57.5)]
    [InlineData(0.025, null, 1.0, true, 56)]
    public void Risk_score_weights_volatility_liquidity_and_leverage(double? vol, double? turnover, double? leverage, bool ok, double expected)
    {
        var risk = RiskScoreCalculator.Compute(vol, turnover, leverage);

        Assert.Equal(ok, risk.Ok);
        Assert.Equal(expected, risk.Value, 9);
    }

    [Fact]
    public void Fundamental_score_stays_missing_until_the_point_in_time_spike_passes()
    {
        // The same inputs fail in Compute, which mentions PIT, but give 52.5 in ComputeCore.
        var published = FundamentalScoreCalculator.Compute(0.10, null, 0.15, 0.10, 1.0);
        var core = FundamentalScoreCalculator.ComputeCore(0.10, null, 0.15, 0.10, 1.0);

        Assert.False(published.Ok);
        Assert.Contains("PIT", published.Explain);
        Assert.True(core.Ok);
        Assert.Equal(52.5, core.Value, 9);
    }

    [Theory]
    [InlineData("""{"w_momentum":1,"w_fundamental":1,"w_risk":2}""", 60.0, 40.0, true, 57.5)]
    [InlineData("not json", 60.0, 40.0, true, 56.5)]
    [InlineData("{}", null, 40.0, false, 0)]
    public void Alpha_score_blends_momentum_neutral_fundamentals_and_inverted_risk(string parameters, double? momentum, double? risk, bool ok, double expected)
    {
        var alpha = AlphaScoreCalculator.Compute(parameters, momentum, null, risk);

        Assert.Equal(ok, alpha.Ok);
        Assert.Equal(expected, alpha.Value, 9);
        // The null fundamental is reported as a missing contribution only when a score is
        // produced.
        Assert.Equal(ok, alpha.Contributions.Any(c => c.Component == "fundamental" && c.Missing));
    }
}
