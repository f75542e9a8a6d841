/*
 * Checks PlannerRecurrence.NextDueDate. Given a due date, a recurrence kind, an interval, an
 * optional weekday mask and an optional end date, it returns the next due date, or null when the
 * kind is unknown or the series has ended. The lowercase "monthly" row shows that the kind is
 * matched without regard to case.
 */
using NorlaVia.Application.Planner;

namespace NorlaVia.Tests.Application;

public sealed class PlannerRecurrenceTests
{
    /// <summary>
    /// Month and year steps clamp to the last valid day, so the 31st and a leap day both become the
    /// 28th. From a Monday, mask 1|4 gives the Wednesday two days later. From a Saturday, mask 64
    /// gives the next day, so bit 1 is Monday and bit 64 is Sunday.
    /// </summary>
    [Theory]
    [InlineData("2026-12-10", "DAILY", 3, null, "2026-12-13")]
    [InlineData("2026-01-31", "monthly", 1, null, "2026-02-28")]
    [InlineData("2024-02-29", "YEARLY", 1, null, "2025-02-28")]
    [InlineData("2026-12-07", "WEEKLY", 2, null, "2026-12-21")]
    [InlineData("2026-12-07", "WEEKLY", 2, 1, "2026-12-21")]
    [InlineData("2026-12-07", "WEEKLY", 1, 1 | 4, "2026-12-09")]
    [InlineData("2026-12-12", "WEEKLY", 1, 64, "2026-12-13")]
    public void NextDueDate_follows_the_recurrence_kind(string current, string kind, int interval, int? mask, string expected)
    {
        var next = PlannerRecurrence.NextDueDate(DateOnly.Parse(current), kind, interval, mask);

        Assert.Equal(DateOnly.Parse(expected), next);
    }

    [Fact]
    public void NextDueDate_treats_an_interval_below_one_as_one()
    {
        // An interval of 0 behaves like 1, so the result is the next day.
        Assert.Equal(new DateOnly(2026, 12, 11), PlannerRecurrence.NextDueDate(new DateOnly(2026, 12, 10), "DAILY", 0, null));
    }

    [Theory]
    [InlineData("NONE")]
    [InlineData("HOURLY")]
    public void NextDueDate_returns_null_without_a_known_recurrence(string kind)
    {
        Assert.Null(PlannerRecurrence.NextDueDate(new DateOnly(2026, 12, 10), kind, 1, null));
    }

    [Fact]
    public void NextDueDate_ends_the_series_after_its_end_date()
    {
        var due = new DateOnly(2026, 12, 10);

        // The end date is inclusive: a next date equal to it is still returned, while an end one
        // day earlier ends the series with null.
        Assert.Equal(new DateOnly(2026, 12, 17), PlannerRecurrence.NextDueDate(due, "WEEKLY", 1, null, new DateOnly(2026, 12, 17)));
        Assert.Null(PlannerRecurrence.NextDueDate(due, "WEEKLY", 1, null, new DateOnly(2026, 12, 16)));
    }
}
