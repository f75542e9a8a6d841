namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Daty dla odsetek obligacji liczone wg polskiego czasu cywilnego.
/// </summary>
internal static class BondInterestDates
{
    /// <summary>
    /// Bieżąca data wg polskiego czasu cywilnego (strefa <c>Europe/Warsaw</c>).
    /// Gdy strefy nie da się odczytać, fallback na stałe UTC+1.
    /// </summary>
    public static DateOnly TodayPoland(TimeProvider? timeProvider = null)
    {
        var now = (timeProvider ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        var tz = ResolvePolandTimeZone();
        // ConvertTimeFromUtc needs a Utc-kind value.
        var pl = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(now, DateTimeKind.Utc), tz);
        return DateOnly.FromDateTime(pl.Date);
    }

    private static TimeZoneInfo ResolvePolandTimeZone()
    {
        // IANA "Europe/Warsaw" (Linux/macOS)
        foreach (var id in new[] { "Europe/Warsaw", "Central European Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { /* próbuj kolejne ID */ }
            catch (InvalidTimeZoneException) { /* próbuj kolejne ID */ }
        }
        // Fallback: stałe UTC+1.
        return TimeZoneInfo.CreateCustomTimeZone("UTC+1", TimeSpan.FromHours(1), "UTC+1", "UTC+1");
    }
}
