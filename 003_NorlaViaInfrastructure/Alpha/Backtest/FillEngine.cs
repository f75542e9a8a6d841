/*
 * Chooses the raw fill date and price for a decision: the decision-day close for SAME_CLOSE,
 * otherwise the first available open within the next 10 calendar days.
 */
namespace NorlaVia.Infrastructure.Alpha.Backtest;

/// <summary>Silnik wykonania — fill D+1 open lub same-close (jawna flaga).</summary>
internal static class FillEngine
{
    public static bool TryResolveFillPrice(
        string fillAssumption,
        DateOnly decisionDate,
        Func<DateOnly, double?> openOn,
        Func<DateOnly, double?> closeOn,
        out DateOnly fillDate,
        out double rawPrice,
        out string? gapReason)
    {
        gapReason = null;

        if (string.Equals(fillAssumption, "SAME_CLOSE", StringComparison.OrdinalIgnoreCase))
        {
            fillDate = decisionDate;
            var c = closeOn(decisionDate);
            if (c is null)
            {
                rawPrice = 0;
                gapReason = "DATA_GAP: brak close w dniu decyzji.";
                return false;
            }

            rawPrice = c.Value;
            return true;
        }

        // This is the default when no open is found. The loop skips gaps such as weekends or
        // holidays, and on failure the date stays D+1 with price 0 and a gap reason.
        fillDate = decisionDate.AddDays(1);
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            var d = decisionDate.AddDays(attempt);
            var o = openOn(d);
            if (o is not null)
            {
                fillDate = d;
                rawPrice = o.Value;
                return true;
            }
        }

        rawPrice = 0;
        gapReason = "DATA_GAP: brak open D+1.";
        return false;
    }
}
