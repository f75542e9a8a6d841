/*
 * View models for the planner screen: navigation tree nodes, collapsible task sections and
 * display-ready task rows. PlanerNavItemVm nodes nest through Children and raise change
 * notifications for checked, active, expanded and badge state, so that derived display properties
 * refresh too. PlanerTaskSectionVm holds rows under a key with a count fixed at construction.
 * PlanerTaskRowVm is immutable. Its constructor turns one PlannerTaskListItem into bindable text
 * and tone strings once, so labels relative to today reflect the date when the row was built.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Planner;

namespace NorlaVia.Desktop.ViewModels;

public sealed class PlanerNavItemVm : ObservableObject
{
    private bool _isChecked;
    private bool _isActive;
    private int _badgeCount;
    private bool _isExpanded = true;

    public ObservableCollection<PlanerNavItemVm> Children { get; } = new();

    public PlanerNavItemVm(
        string kind,
        string label,
        string icon,
        string? sectionKey = null,
        long? listId = null,
        long? categoryId = null,
        string? priority = null,
        bool isSection = false,
        bool isExpanded = true,
        bool isChecked = false,
        bool isActive = false,
        int badgeCount = 0)
    {
        Kind = kind;
        Label = label;
        Icon = icon;
        SectionKey = sectionKey;
        ListId = listId;
        CategoryId = categoryId;
        Priority = priority;
        IsSection = isSection;
        // Backing fields are assigned directly, so no change notifications fire during
        // construction.
        _isExpanded = isExpanded;
        _isChecked = isChecked;
        _isActive = isActive;
        _badgeCount = badgeCount;
    }

    public string Kind { get; }
    public string Label { get; }
    public string Icon { get; }
    public string? SectionKey { get; }
    public long? ListId { get; }
    public long? CategoryId { get; }
    public string? Priority { get; }
    public bool IsSection { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SetProperty returns true only when the value actually changes. ExpandGlyph has no
            // setter, so it must be announced here, or a bound glyph would keep showing the old
            // state.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandGlyph));
            }
        }
    }

    public string ExpandGlyph => IsExpanded ? "\uE70D" : "\uE76C";

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public int BadgeCount
    {
        get => _badgeCount;
        set
        {
            // HasBadge and BadgeText both derive from BadgeCount and are raised together. For
            // example, going from 0 to 3 makes HasBadge true and BadgeText "3".
            if (SetProperty(ref _badgeCount, value))
            {
                OnPropertyChanged(nameof(HasBadge));
                OnPropertyChanged(nameof(BadgeText));
            }
        }
    }

    public bool HasBadge => BadgeCount > 0;

    /// <summary>
    /// Invariant culture keeps the digits independent of the user's locale.
    /// </summary>
    public string BadgeText => BadgeCount.ToString(CultureInfo.InvariantCulture);
}

public sealed class PlanerTaskSectionVm : ObservableObject
{
    private bool _isExpanded;

    public ObservableCollection<PlanerTaskRowVm> Tasks { get; } = new();

    public PlanerTaskSectionVm(string key, string title, bool isExpanded, int count = 0)
    {
        Key = key;
        Title = title;
        // Count is stored once and is not tied to Tasks, so adding or removing rows leaves
        // CountText unchanged.
        Count = count;
        _isExpanded = isExpanded;
    }

    public string Key { get; }
    public string Title { get; }
    public int Count { get; }
    public string CountText => Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>Kolor licznika sekcji: Zaległe = czerwony (danger), pozostałe = info (niebieski).</summary>
    public string CountTone => Key == "overdue" ? "danger" : "info";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandGlyph));
            }
        }
    }

    public string ExpandGlyph => IsExpanded ? "\uE70D" : "\uE76C";
}

public sealed class PlanerTaskRowVm
{
    public PlanerTaskRowVm(PlannerTaskListItem item)
    {
        Id = item.Id;
        Title = item.Title;
        // G4/G7: priorytet wyświetlamy przez fasadę domenową — NONE → „Bez priorytetu" + kolor neutralny.
        Priority = item.Priority;
        // The label and tone are derived separately from the same raw Priority string, which is
        // also kept as-is for callers.
        PriorityLabel = FormatPriorityLabel(item.Priority, item.PriorityLabel);
        PriorityTone = PriorityToneFor(item.Priority);
        DueDate = item.DueDate;
        DueTime = item.DueTime;
        DueDateText = FormatDue(item.DueDate, item.DueTime);
        OverdueLabel = FormatOverdue(item.DueDate, item.IsCompleted);
        // This is true only for incomplete tasks whose due date is before today, matching when
        // FormatOverdue returns text.
        HasOverdueLabel = !string.IsNullOrEmpty(OverdueLabel);
        ListName = item.ListName;
        CategoryName = item.CategoryName;
        IsCompleted = item.IsCompleted;
        IsRecurring = PlannerRecurrence.IsRecurring(item.RecurrenceKind);
        LinkedTransactionCount = item.LinkedTransactionCount;
        HasLinkedTransactions = item.LinkedTransactionCount > 0;
    }

    public long Id { get; }
    public string Title { get; }
    public string? Priority { get; }
    public string PriorityLabel { get; }
    public string PriorityTone { get; }
    public DateOnly? DueDate { get; }
    public TimeOnly? DueTime { get; }
    public string? DueDateText { get; }
    /// <summary>„N dni po terminie" dla zaległego zadania; null dla pozostałych.</summary>
    public string? OverdueLabel { get; }
    public bool HasOverdueLabel { get; }
    public string? ListName { get; }
    public string? CategoryName { get; }
    public bool IsCompleted { get; }
    public bool IsRecurring { get; }
    public int LinkedTransactionCount { get; }
    public bool HasLinkedTransactions { get; }

    /// <summary>G4: NONE → „Bez priorytetu"; inaczej przez fasadę PlannerPriorities.</summary>
    private static string FormatPriorityLabel(string? priority, string? fallback)
    {
        // The match ignores case, so "none" also yields the no-priority label. Otherwise a
        // non-blank label supplied by the item wins, and PlannerPriorities.Label is used only when
        // that label is null or whitespace.
        if (string.Equals(priority, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            return "Bez priorytetu";
        }

        return string.IsNullOrWhiteSpace(fallback) ? PlannerPriorities.Label(priority) : fallback!;
    }

    /// <summary>G7: kolumna oceny priorytetu — spójne kolory: High=warning (żółty), Medium=info (niebieski), Low/None=neutral (szary).</summary>
    private static string PriorityToneFor(string? priority) =>
        priority!.Trim().ToUpperInvariant() switch
        {
            "HIGH" => "warning",
            "MEDIUM" => "info",
            "LOW" => "neutral",
            _ => "neutral",
        };

    /// <summary>
    /// A task without a due date gets null text, whatever its time value.
    /// </summary>
    private static string? FormatDue(DateOnly? date, TimeOnly? time)
    {
        if (date is not { } value)
        {
            return null;
        }

        // For example, a date equal to today plus one with time 14:30 gives "Jutro, 14:30". Any
        // other date, past or future, uses the day and abbreviated month in Polish culture,
        // without a year.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        string day = value == today
            ? "Dzisiaj"
            : value == today.AddDays(1)
                ? "Jutro"
                : value.ToString("d MMM", Pl);
        return time is { } t
            ? $"{day}, {t:HH:mm}"
            : day;
    }

    /// <summary>G5: „N dni po terminie" dla zaległych (termin przed dziś); null dla pozostałych/ukończonych/bez terminu.</summary>
    private static string? FormatOverdue(DateOnly? date, bool isCompleted)
    {
        // Completed tasks never count as overdue, even with a past due date.
        if (isCompleted || date is not { } value)
        {
            return null;
        }

        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // Due today or later is not overdue, so only strictly earlier dates reach the day count.
        if (value >= today)
        {
            return null;
        }

        // DayNumber difference counts whole calendar days and ignores DueTime. A date three days
        // before today gives 3 and "3 dni po terminie", while exactly one day uses the singular
        // form.
        int days = today.DayNumber - value.DayNumber;
        return days == 1 ? "1 dzień po terminie" : $"{days} dni po terminie";
    }

    /// <summary>
    /// Shared culture instance used by FormatDue for the Polish month abbreviation.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
}
