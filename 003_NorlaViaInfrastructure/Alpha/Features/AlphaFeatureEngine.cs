/*
 * Computes a fixed set of technical features for one company as of a date from daily bars, plus
 * relative strength against a benchmark series. ComputeAsOf drops bars after the date, sorts both
 * series by date and calls one helper per feature. Each helper returns either an OK record with
 * confidence 1.0, or a MISSING record with a null value when history is too short or a needed
 * price or volume is unusable. Every record's AvailableAt is the latest bar AvailableAt from the
 * first bar it used to the newest bar, marked UTC. The abnormal-volume flag is derived from the
 * volume-ratio record, not from bars.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha.Features;

internal static class AlphaFeatureEngine
{
    public static IReadOnlyList<AlphaComputedFeature> ComputeAsOf(
        DateOnly asOfDate,
        IReadOnlyList<AlphaBarPoint> companyBars,
        IReadOnlyList<AlphaBarPoint> benchmarkBars)
    {
        // Filtering to bars on or before asOfDate keeps later bars out of an as-of result. The
        // ascending sort matters because every helper treats the last index as the newest bar.
        var c = companyBars.Where(x => x.BarDate <= asOfDate).OrderBy(x => x.BarDate).ToList();
        // A null benchmark becomes an empty list, so the three relative-strength features come out
        // MISSING instead of failing.
        var b = benchmarkBars is null
            ? new List<AlphaBarPoint>()
            : benchmarkBars.Where(x => x.BarDate <= asOfDate).OrderBy(x => x.BarDate).ToList();
        var result = new List<AlphaComputedFeature>(AlphaFeatureCatalog.All.Count);

        Add(result, Ret(c, 1, AlphaFeatureCatalog.Ret1d));
        Add(result, Ret(c, 5, AlphaFeatureCatalog.Ret5d));
        Add(result, Ret(c, 20, AlphaFeatureCatalog.Ret20d));
        Add(result, Ret(c, 60, AlphaFeatureCatalog.Ret60d));
        Add(result, Ret(c, 120, AlphaFeatureCatalog.Ret120d));
        Add(result, Ret(c, 250, AlphaFeatureCatalog.Ret250d));
        Add(result, Vol(c, 20, AlphaFeatureCatalog.Vol20d));
        Add(result, Atr(c, 14, AlphaFeatureCatalog.Atr14));
        Add(result, Ma(c, 20, AlphaFeatureCatalog.Ma20));
        Add(result, Ma(c, 50, AlphaFeatureCatalog.Ma50));
        Add(result, Ma(c, 100, AlphaFeatureCatalog.Ma100));
        Add(result, Ma(c, 200, AlphaFeatureCatalog.Ma200));
        Add(result, Ema(c, 12, AlphaFeatureCatalog.Ema12));
        Add(result, Ema(c, 26, AlphaFeatureCatalog.Ema26));
        Add(result, Rsi(c, 14, AlphaFeatureCatalog.Rsi14));
        Add(result, RelativeStrength(c, b, 20, AlphaFeatureCatalog.RsWig20));
        Add(result, RelativeStrength(c, b, 60, AlphaFeatureCatalog.RsWig60));
        Add(result, RelativeStrength(c, b, 120, AlphaFeatureCatalog.RsWig120));
        Add(result, Dist52wHigh(c));
        // Kept in a variable because AbnormalFromRatio reads this record instead of recomputing
        // from bars.
        var volRatio = VolumeRatio(c, 20, AlphaFeatureCatalog.VolumeRatio20);
        Add(result, volRatio);
        Add(result, AbnormalFromRatio(volRatio));

        return result;
    }

    private static void Add(List<AlphaComputedFeature> list, AlphaComputedFeature feature) => list.Add(feature);

    /// <summary>
    /// A missing record has a null value and null confidence. Callers check both the null value and
    /// the "MISSING" quality string.
    /// </summary>
    private static AlphaComputedFeature Missing(string name, DateTime availableAt) => new(
        name,
        null,
        availableAt,
        "MISSING",
        null);

    private static AlphaComputedFeature Ok(string name, double value, DateTime availableAt)
        => new(name, value, availableAt, "OK", 1.0);

    /// <summary>
    /// Prefers the adjusted close and falls back to the raw close when AdjClose is null.
    /// </summary>
    private static double Price(AlphaBarPoint bar) => bar.AdjClose ?? bar.Close;

    /// <summary>
    /// Scales the raw high by the same adjustment factor as the close, e.g. High 110, Close 100,
    /// AdjClose 50 gives 55. A non-positive close leaves the high unadjusted to avoid dividing by
    /// zero.
    /// </summary>
    private static double AdjHigh(AlphaBarPoint bar)
        => bar.Close > 0 ? bar.High * (Price(bar) / bar.Close) : bar.High;

    /// <summary>
    /// Needs a valid start index, so callers only reach it with a non-empty list. SpecifyKind
    /// relabels the kind without shifting the clock value.
    /// </summary>
    private static DateTime MaxAvailable(List<AlphaBarPoint> bars, int fromIndexInclusive)
    {
        var m = bars[fromIndexInclusive].AvailableAt;
        for (var i = fromIndexInclusive + 1; i < bars.Count; i++)
        {
            if (bars[i].AvailableAt > m)
            {
                m = bars[i].AvailableAt;
            }
        }

        return DateTime.SpecifyKind(m, DateTimeKind.Utc);
    }

    /// <summary>
    /// Simple return over lookback bars, which needs lookback + 1 bars. For example, with lookback
    /// 5 and 6 bars, i0 is 0 and last is 5, and prices 100 then 110 give 0.10. With too few bars
    /// the record is MISSING, stamped with all bars' latest AvailableAt, or UTC MinValue when
    /// empty.
    /// </summary>
    private static AlphaComputedFeature Ret(List<AlphaBarPoint> bars, int lookback, string name)
    {
        if (bars.Count <= lookback)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        var last = bars.Count - 1;
        var i0 = last - lookback;
        var p0 = Price(bars[i0]);
        var p1 = Price(bars[last]);
        // A non-positive base price would give a meaningless or infinite ratio, so the record is
        // MISSING.
        if (p0 <= 0)
        {
            return Missing(name, MaxAvailable(bars, i0));
        }

        return Ok(name, p1 / p0 - 1.0, MaxAvailable(bars, i0));
    }

    /// <summary>
    /// Sample standard deviation of the last window daily simple returns, dividing by window - 1
    /// (19 for 20), not annualized. It needs window + 1 prices.
    /// </summary>
    private static AlphaComputedFeature Vol(List<AlphaBarPoint> bars, int window, string name)
    {
        if (bars.Count <= window)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        // For example, 30 bars with window 20 gives start 9, so returns run from bar 9 to bar 29.
        var start = bars.Count - (window + 1);
        var rets = new double[window];
        for (var i = 0; i < window; i++)
        {
            var p0 = Price(bars[start + i]);
            var p1 = Price(bars[start + i + 1]);
            if (p0 <= 0)
            {
                return Missing(name, MaxAvailable(bars, start));
            }

            rets[i] = p1 / p0 - 1.0;
        }

        var mean = rets.Average();
        var variance = rets.Sum(r => (r - mean) * (r - mean)) / (window - 1);
        return Ok(name, Math.Sqrt(variance), MaxAvailable(bars, start));
    }

    /// <summary>
    /// Simple mean of the last window prices. Unlike Ret it needs only window bars, hence the
    /// strict less-than check.
    /// </summary>
    private static AlphaComputedFeature Ma(List<AlphaBarPoint> bars, int window, string name)
    {
        if (bars.Count < window)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        var start = bars.Count - window;
        var sum = 0d;
        for (var i = start; i < bars.Count; i++)
        {
            sum += Price(bars[i]);
        }

        var ma = sum / window;
        return Ok(name, ma, MaxAvailable(bars, start));
    }

    /// <summary>
    /// Seeds with the mean of the oldest period prices, then folds every later price in with k = 2
    /// / (period + 1), e.g. about 0.1538 for period 12. The value depends on the whole history, so
    /// AvailableAt spans from bar 0.
    /// </summary>
    private static AlphaComputedFeature Ema(List<AlphaBarPoint> bars, int period, string name)
    {
        if (bars.Count < period)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        var seed = 0d;
        for (var i = 0; i < period; i++)
        {
            seed += Price(bars[i]);
        }

        var k = 2.0 / (period + 1);
        var ema = seed / period;
        for (var i = period; i < bars.Count; i++)
        {
            ema = Price(bars[i]) * k + ema * (1 - k);
        }

        return Ok(name, ema, MaxAvailable(bars, 0));
    }

    /// <summary>
    /// Wilder-style RSI. It takes the plain average of the first period price changes, then smooths
    /// each later change with weight 1/period. It needs period + 1 bars.
    /// </summary>
    private static AlphaComputedFeature Rsi(List<AlphaBarPoint> bars, int period, string name)
    {
        if (bars.Count <= period)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        double gain = 0;
        double loss = 0;
        for (var i = 1; i <= period; i++)
        {
            var ch = Price(bars[i]) - Price(bars[i - 1]);
            if (ch >= 0)
            {
                gain += ch;
            }
            else
            {
                loss -= ch;
            }
        }

        var avgGain = gain / period;
        var avgLoss = loss / period;
        for (var i = period + 1; i < bars.Count; i++)
        {
            var ch = Price(bars[i]) - Price(bars[i - 1]);
            var g = ch > 0 ? ch : 0;
            var l = ch < 0 ? -ch : 0;
            avgGain = (avgGain * (period - 1) + g) / period;
            avgLoss = (avgLoss * (period - 1) + l) / period;
        }

        // No average loss, including a perfectly flat series, reports the maximum of 100 rather
        // than dividing by zero.
        if (avgLoss <= 0)
        {
            return Ok(name, 100.0, MaxAvailable(bars, 0));
        }

        var rs = avgGain / avgLoss;
        // For example, avgGain 2 and avgLoss 1 give rs 2 and an RSI of 100 - 100/3, about 66.67.
        var rsi = 100.0 - 100.0 / (1.0 + rs);
        return Ok(name, rsi, MaxAvailable(bars, 0));
    }

    /// <summary>
    /// Average true range from raw, unadjusted High, Low and Close. It seeds with the mean of true
    /// ranges 1 through period, then applies Wilder smoothing to each later bar. It needs period +
    /// 1 bars.
    /// </summary>
    private static AlphaComputedFeature Atr(List<AlphaBarPoint> bars, int period, string name)
    {
        if (bars.Count <= period)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        var tr = new double[bars.Count];
        tr[0] = bars[0].High - bars[0].Low;
        for (var i = 1; i < bars.Count; i++)
        {
            var prevClose = bars[i - 1].Close;
            var range = bars[i].High - bars[i].Low;
            var a = Math.Abs(bars[i].High - prevClose);
            var b = Math.Abs(bars[i].Low - prevClose);
            tr[i] = Math.Max(range, Math.Max(a, b));
        }

        double sum = 0;
        for (var i = 1; i <= period; i++)
        {
            sum += tr[i];
        }

        var atr = sum / period;
        for (var i = period + 1; i < bars.Count; i++)
        {
            atr = (atr * (period - 1) + tr[i]) / period;
        }

        return Ok(name, atr, MaxAvailable(bars, 0));
    }

    /// <summary>
    /// Company gross return divided by benchmark gross return, minus 1. For example, +10% against
    /// +5% gives 1.10 / 1.05 - 1, about 0.0476. Both Ret calls carry this feature's name, so any
    /// MISSING record is already labelled correctly.
    /// </summary>
    private static AlphaComputedFeature RelativeStrength(
        List<AlphaBarPoint> company,
        List<AlphaBarPoint> wig,
        int lookback,
        string name)
    {
        var rc = Ret(company, lookback, name);
        if (rc.FeatureValue is null || string.Equals(rc.Quality, "MISSING", StringComparison.Ordinal))
        {
            return Missing(name, rc.AvailableAt);
        }

        var rw = Ret(wig, lookback, name);
        if (rw.FeatureValue is null || string.Equals(rw.Quality, "MISSING", StringComparison.Ordinal))
        {
            // Once the company side is known, a missing benchmark stamps the later of the two
            // AvailableAt values.
            return Missing(name, Max(rc.AvailableAt, rw.AvailableAt));
        }

        var otherGross = 1.0 + rw.FeatureValue.Value;
        // Guards a benchmark return of -100%, which would make the divisor zero.
        if (Math.Abs(otherGross) < 1e-12)
        {
            return Missing(name, Max(rc.AvailableAt, rw.AvailableAt));
        }

        var rs = (1.0 + rc.FeatureValue.Value) / otherGross - 1.0;
        return Ok(name, rs, Max(rc.AvailableAt, rw.AvailableAt));
    }

    /// <summary>
    /// Distance of the latest price from the highest adjusted high over up to 252 bars. Shorter
    /// histories use all bars and still count as OK. For example, a high of 120 and a last price of
    /// 90 give -0.25.
    /// </summary>
    private static AlphaComputedFeature Dist52wHigh(List<AlphaBarPoint> bars)
    {
        if (bars.Count == 0)
        {
            return Missing(name: "dist_52w_high", DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc));
        }

        var window = Math.Min(252, bars.Count);
        var start = bars.Count - window;
        var hi = AdjHigh(bars[start]);
        for (var i = start + 1; i < bars.Count; i++)
        {
            if (AdjHigh(bars[i]) > hi)
            {
                hi = AdjHigh(bars[i]);
            }
        }

        if (hi <= 0)
        {
            return Missing("dist_52w_high", MaxAvailable(bars, start));
        }

        var last = Price(bars[bars.Count - 1]);
        return Ok("dist_52w_high", last / hi - 1.0, MaxAvailable(bars, start));
    }

    /// <summary>
    /// Latest volume divided by the mean of non-null volumes in the last window bars, with the
    /// latest bar counted in the mean. For example, a mean of 1000 and a latest volume of 2500 give
    /// 2.5.
    /// </summary>
    private static AlphaComputedFeature VolumeRatio(List<AlphaBarPoint> bars, int window, string name)
    {
        if (bars.Count < window)
        {
            var availAll = bars.Count == 0
                ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                : MaxAvailable(bars, 0);
            return Missing(name, availAll);
        }

        var start = bars.Count - window;
        double sum = 0;
        int n = 0;
        for (var i = start; i < bars.Count; i++)
        {
            if (bars[i].Volume is double v)
            {
                sum += v;
                n++;
            }
        }

        // The record is MISSING when no bar in the window has volume or the newest bar lacks one.
        if (n == 0 || bars[bars.Count - 1].Volume is not double latest)
        {
            return Missing(name, MaxAvailable(bars, start));
        }

        var avg = sum / n;
        if (avg <= 0)
        {
            return Missing(name, MaxAvailable(bars, start));
        }

        return Ok(name, latest / avg, MaxAvailable(bars, start));
    }

    /// <summary>
    /// Flags 1.0 when the ratio is at least 2.0, otherwise 0.0. It keeps the ratio's AvailableAt
    /// and passes a missing ratio through as missing.
    /// </summary>
    private static AlphaComputedFeature AbnormalFromRatio(AlphaComputedFeature volumeRatio)
    {
        if (volumeRatio.FeatureValue is null
            || string.Equals(volumeRatio.Quality, "MISSING", StringComparison.Ordinal))
        {
            return Missing(AlphaFeatureCatalog.AbnormalVolume, volumeRatio.AvailableAt);
        }

        var flag = volumeRatio.FeatureValue.Value >= 2.0 ? 1.0 : 0.0;
        return Ok(AlphaFeatureCatalog.AbnormalVolume, flag, volumeRatio.AvailableAt);
    }

    /// <summary>
    /// Ties return the first argument. Kind is ignored in the comparison.
    /// </summary>
    private static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;
}
