using System.Globalization;

namespace NorlaVia.Application.Invest;

/// <summary>Pure scheduling rules for the daily market price import (local clock).</summary>
public static class PriceImportSchedule
{
    public static bool TryParseScheduleTime(string? scheduleTime, out TimeOnly time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(scheduleTime))
            return false;

        return TimeOnly.TryParseExact(
            scheduleTime.Trim(),
            ["HH:mm", "H:mm"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out time);
    }

    /// <summary>
    /// Delay until the next scheduled run. If today's slot is overdue and not yet run, returns zero.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTimeOffset localNow, TimeOnly scheduleTime, DateOnly? lastRunLocalDate)
    {
        var today = DateOnly.FromDateTime(localNow.DateTime);
        var todaySlotLocal = today.ToDateTime(scheduleTime, localNow.DateTime.Kind);
        var todaySlot = new DateTimeOffset(todaySlotLocal, localNow.Offset);

        // A missed slot runs immediately, but only once, since after a run today lastRunLocalDate
        // equals today.
        if (lastRunLocalDate != today && localNow >= todaySlot)
            return TimeSpan.Zero;

        if (localNow < todaySlot)
            return todaySlot - localNow;

        // Today's slot has already run. Tomorrow's slot keeps today's offset, so an offset change
        // overnight is not reflected.
        var nextDay = today.AddDays(1);
        var nextSlotLocal = nextDay.ToDateTime(scheduleTime, localNow.DateTime.Kind);
        return new DateTimeOffset(nextSlotLocal, localNow.Offset) - localNow;
    }
}
