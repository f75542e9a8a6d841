/*
 * Names each derived feature the feature engine emits, plus a model version and source tag, and
 * lists them in All in the same order AlphaFeatureEngine.ComputeAsOf adds them.
 */
namespace NorlaVia.Infrastructure.Alpha.Features;

internal static class AlphaFeatureCatalog
{
    public const string ModelVersion = "features_v0.1";
    public const string Source = "derived";

    public const string Ret1d = "ret_1d";
    public const string Ret5d = "ret_5d";
    public const string Ret20d = "ret_20d";
    public const string Ret60d = "ret_60d";
    public const string Ret120d = "ret_120d";
    public const string Ret250d = "ret_250d";
    public const string Vol20d = "vol_20d";
    public const string Atr14 = "atr_14";
    public const string Ma20 = "ma_20";
    public const string Ma50 = "ma_50";
    public const string Ma100 = "ma_100";
    public const string Ma200 = "ma_200";
    public const string Ema12 = "ema_12";
    public const string Ema26 = "ema_26";
    public const string Rsi14 = "rsi_14";
    public const string RsWig20 = "rs_wig_20";
    public const string RsWig60 = "rs_wig_60";
    public const string RsWig120 = "rs_wig_120";
    public const string Dist52wHigh = "dist_52w_high";
    public const string VolumeRatio20 = "volume_ratio_20";
    public const string AbnormalVolume = "abnormal_volume";

    /// <summary>
    /// Holds 21 names, and the engine uses its Count to presize the result list. NormalizeFeature
    /// switches on these same strings, so renaming one changes which scale a weighted feature gets.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        Ret1d, Ret5d, Ret20d, Ret60d, Ret120d, Ret250d, Vol20d, Atr14, Ma20, Ma50, Ma100, Ma200, Ema12, Ema26,
        Rsi14, RsWig20, RsWig60, RsWig120, Dist52wHigh, VolumeRatio20, AbnormalVolume
    };
}
