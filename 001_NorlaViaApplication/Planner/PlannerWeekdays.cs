namespace NorlaVia.Application.Planner;

/// <summary>Maska dni tygodnia zadań cyklicznych: pon = 1, wt = 2, … nd = 64 (jak w formularzu planisty).</summary>
public static class PlannerWeekdays
{
    /// <summary>
    /// DayOfWeek numbers Sunday 0, so Sunday is mapped to 64 separately. Monday (1) gives 1 and
    /// Saturday (6) gives 32.
    /// </summary>
    public static int BitFor(DayOfWeek day) => day == DayOfWeek.Sunday ? 64 : 1 << ((int)day - 1);
}
