/*
 * Formats nullable screener values as invariant-culture text, showing a dash for any missing
 * value.
 */
using System.Globalization;

namespace NorlaVia.Application.Alpha;

public static class AlphaScreenerFormatting
{
    public static string FormatPrice(double? price)
        => price.HasValue ? price.Value.ToString("N2", CultureInfo.InvariantCulture) : "—";

    public static string FormatScore(double? score)
        => score.HasValue ? score.Value.ToString("0.0", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// The percent format multiplies by 100 and rounds, so 0.847 shows as "85%".
    /// </summary>
    public static string FormatConfidence(double? confidence)
        => confidence.HasValue ? confidence.Value.ToString("0%", CultureInfo.InvariantCulture) : "—";
}
