namespace NorlaVia.Application.Planner;


/// <summary>Kolejny termin powtarzalności — czysta funkcja, testowalna bez bazy.</summary>
public static class PlannerRecurrence
{
    /// <summary>
    /// Wyznacza termin następnego wystąpienia. Dla <c>WEEKLY</c> z maską dni tygodnia to najbliższy
    /// wybrany dzień (zwielokrotnionym interwałem); bez maski — co <c>interval</c> tygodni.
    /// Zwraca <c>null</c> dla <c>NONE</c> lub gdy przekroczono datę końcową (seria zakończona).
    /// </summary>
    public static DateOnly? NextDueDate(
        DateOnly currentDue,
        string recurrenceKind,
        int interval,
        int? weekdaysMask,
        DateOnly? endDate = null)
    {
        var kind = (recurrenceKind ?? "NONE").Trim().ToUpperInvariant();
        if (kind.Length == 0 || kind == "NONE")
        {
            return null;
        }

        // An interval of 0 or less is treated as 1, so the next date always moves forward.
        var step = interval < 1 ? 1 : interval;

        // An unknown kind yields null, the same as NONE.
        DateOnly? next = kind switch
        {
            "DAILY" => currentDue.AddDays(step),
            "WEEKLY" => NextWeekly(currentDue, step, weekdaysMask),
            "MONTHLY" => currentDue.AddMonths(step),
            "YEARLY" => currentDue.AddYears(step),
            _ => null,
        };

        // The end date is inclusive. A next date equal to endDate is still returned.
        if (next is { } nextDate && endDate is { } limit && nextDate > limit)
        {
            return null;
        }

        return next;
    }

    /// <summary>Czy element niesie powtarzalność.</summary>
    public static bool IsRecurring(string recurrenceKind)
    {
        // Null counts as NONE. Matching is trimmed and case-insensitive.
        var kind = (recurrenceKind ?? "NONE").Trim().ToUpperInvariant();
        return kind.Length > 0 && kind != "NONE";
    }

    private static DateOnly NextWeekly(DateOnly current, int interval, int? weekdaysMask)
    {
        // With no weekday bits set, the date simply moves interval whole weeks.
        if (weekdaysMask is null or 0)
        {
            return current.AddDays(7 * interval);
        }

        // Szukamy najbliższego wybranego dnia w bieżącym i kolejnych zwielokrotnionych tygodniach.
        var cursor = current.AddDays(1);
        // The search covers 7 × interval + 14 days after current. For interval 2 that is 28 days,
        // which always reaches the next qualifying week.
        var limit = current.AddDays((7 * interval) + 14);
        while (cursor <= limit)
        {
            var bit = PlannerWeekdays.BitFor(cursor.DayOfWeek);
            if ((weekdaysMask.Value & bit) == 0)
            {
                cursor = cursor.AddDays(1);
                continue;
            }

            // DayNumber 0 is a Monday, so DayNumber / 7 numbers Monday-to-Sunday weeks. For
            // interval 2, starting on a Wednesday with Monday and Friday selected: the Friday of
            // the same week is returned. The next Monday is 1 week apart and is skipped, and the
            // Monday after that is returned.
            var weeksApart = ((cursor.DayNumber / 7) - (current.DayNumber / 7)) % interval;
            if (weeksApart == 0)
            {
                return cursor;
            }

            cursor = cursor.AddDays(1);
        }

        // Reached only when the mask sets none of the seven day bits.
        return current.AddDays(7 * interval);
    }
}
