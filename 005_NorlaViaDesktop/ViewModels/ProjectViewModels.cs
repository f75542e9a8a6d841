/*
 * Builds display-ready rows for the desktop UI from project list items, project plan items and
 * completed planner tasks. Each row computes most of its text, ratios and tone values once, in its
 * constructor or factory, and a few properties read Source on demand. Amounts use pl-PL number
 * formatting followed by the currency code. Dates use a fixed yyyy-MM-dd invariant format, so they
 * do not change with the culture. Tone values come from ProjectLabels or UiTone constants.
 */
using System.Globalization;
using NorlaVia.Application.Projects;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Wiersz listy projektów (P2.18 karta — odczyt danych).</summary>
public sealed class ProjectRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ProjectRowVm(ProjectListItem source)
    {
        // Source must be assigned first, because SpentText and PlannedText, used a few lines
        // below, read it.
        Source = source;
        StatusTone = ProjectLabels.ProjectStatusTone(source.Status);
        HasPlannedBudget = source.PlannedBudget > 0m;
        // The share is computed only when a planned budget exists, which avoids dividing by zero.
        // For example, 1500 spent of 1000 planned gives 1.5.
        var budgetShare = HasPlannedBudget ? source.SpentTotal / source.PlannedBudget : 0m;
        // The bar ratio is capped at 1, while BudgetProgressText keeps the uncapped share. With a
        // share of 1.5 the bar is full and the text shows 150 percent.
        BudgetProgressRatio = Math.Min((double)budgetShare, 1d);
        BudgetProgressText = HasPlannedBudget ? budgetShare.ToString("P0", Pl) : "—";
        BudgetUsageText = HasPlannedBudget ? $"Wydano {SpentText} z {PlannedText}" : $"Wydano {SpentText}";
        // Danger is shown only when spending strictly exceeds a positive planned budget. Spending
        // exactly equal to the budget stays Neutral.
        SpentTone = HasPlannedBudget && source.SpentTotal > source.PlannedBudget ? UiTone.Danger : UiTone.Neutral;
        // ProgressPercent is on a 0–100 scale and is clamped to 0..1 for the bar, so 120 gives 1
        // and -5 gives 0. ProgressText still shows the raw value.
        ProgressRatio = Math.Clamp((double)source.ProgressPercent / 100d, 0d, 1d);
        ProgressText = $"{source.ProgressPercent.ToString("0", Pl)}%";
        ProgressTone = source.ProgressPercent >= 100m ? UiTone.Success : UiTone.Neutral;
        HasPlanItems = source.ItemsCount > 0;
        PlanProgressSummary = HasPlanItems
            ? $"{source.ItemsCompletedCount} z {source.ItemsCount} pozycji ukończonych"
            : "Brak pozycji planu";
        // Max(0, …) keeps the remaining count non-negative when more items are marked completed
        // than exist.
        RemainingItemsText = RemainingLabel(Math.Max(0, source.ItemsCount - source.ItemsCompletedCount));
        HasStartDate = source.DateStart is not null;
        HasEndDate = source.DateEnd is not null;
        StartDateText = source.DateStart?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
        EndDateText = source.DateEnd?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
        // Picks "start – end", "od start", "do end" or "Brak terminu", depending on which dates
        // are present.
        DateRangeHint = HasStartDate && HasEndDate ? $"{StartDateText} – {EndDateText}"
            : HasStartDate ? $"od {StartDateText}"
            : HasEndDate ? $"do {EndDateText}"
            : "Brak terminu";
    }

    public ProjectListItem Source { get; }

    public string DisplayName => Source.Name;

    public string StatusText => ProjectLabels.ProjectStatus(Source.Status);

    public string StatusTone { get; }

    public string PlannedText => $"{Source.PlannedBudget.ToString("N2", Pl)} {Source.Currency}";

    public string SpentText => $"{Source.SpentTotal.ToString("N2", Pl)} {Source.Currency}";

    public string SpentTone { get; }

    public string ProgressText { get; }

    public double ProgressRatio { get; }

    public string ProgressTone { get; }

    public bool HasPlannedBudget { get; }

    public double BudgetProgressRatio { get; }

    public string BudgetProgressText { get; }

    public string BudgetUsageText { get; }

    public bool HasPlanItems { get; }

    public string PlanProgressSummary { get; }

    public string RemainingItemsText { get; }

    public bool HasStartDate { get; }

    public bool HasEndDate { get; }

    public string StartDateText { get; }

    public string EndDateText { get; }

    public string DateRangeHint { get; }

    /// <summary>
    /// Differs from DateRangeHint only when just the start date exists, where it appends a note
    /// that the end date is missing.
    /// </summary>
    public string DatesText =>
        HasStartDate && HasEndDate ? DateRangeHint :
        HasStartDate ? $"{DateRangeHint} / bez daty końcowej" :
        HasEndDate ? DateRangeHint :
        "Brak terminu";

    /// <summary>Komunikat: data zakończenia tylko gdy jest start (W3.63 / K-07.5).</summary>
    public bool ShowMissingEndDate => HasStartDate && !HasEndDate;

    /// <summary>
    /// The singular form is used only for exactly 1. Zero and every other count use the plural
    /// wording.
    /// </summary>
    private static string RemainingLabel(int remaining) =>
        remaining == 1 ? "1 pozycja pozostała" : $"{remaining} pozycji pozostało";
}

/// <summary>Wiersz pozycji projektu (P2.18 G3.5 — odczyt).</summary>
public sealed class ProjectItemRowVm
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ProjectItemRowVm(ProjectItemDetail source)
    {
        Source = source;
        TypeLabel = ProjectLabels.ProjectItemType(source.Type);
        IsCompleted = source.CompletedAt is not null;
        // The pattern both tests for null and captures the value, so the date is formatted only
        // when CompletedAt is set.
        CompletedText = source.CompletedAt is { } completed ? "Ukończono " + completed.ToString("yyyy-MM-dd", Inv) : "Do zrobienia";
        CompletedTone = IsCompleted ? UiTone.Success : UiTone.Neutral;
    }

    public ProjectItemDetail Source { get; }

    public string Name => Source.Name;

    public string Type => Source.Type;

    public string TypeLabel { get; }

    /// <summary>
    /// PLN is used when the item has no currency. A missing amount shows a dash.
    /// </summary>
    public string AmountText => Source.PlannedAmount is { } a
        ? $"{a.ToString("N2", Pl)} {Source.Currency ?? "PLN"}"
        : "—";

    public string DateText => Source.PlannedDate?.ToString("yyyy-MM-dd", Inv) ?? "—";

    public string CompletedText { get; }

    public bool IsCompleted { get; }

    public string CompletedTone { get; }
}

/// <summary>Transakcja okresowa powiązana z projektem (K-07.4, T07.36).</summary>
public sealed record LinkedProjectTxnVm(
    string Date,
    string Type,
    string Category,
    string AmountText);

/// <summary>Wiersz ukończonego zadania ze zintegrowanego planera (K-07.6, P2.36).</summary>
public sealed record CompletedTaskRowVm(
    long Id,
    string Title,
    string CompletedAtText,
    string PriorityLabel)
{
    /// <summary>
    /// CompletedAt is converted to local time before formatting, so the shown hour follows the
    /// machine's time zone.
    /// </summary>
    public static CompletedTaskRowVm From(NorlaVia.Application.Planner.PlannerCompletedTaskLink task)
    {
        var local = task.CompletedAt.ToLocalTime();
        return new CompletedTaskRowVm(
            task.Id,
            task.Title,
            local.ToString("yyyy-MM-dd HH:mm", CultureInfo.GetCultureInfo("pl-PL")),
            task.PriorityLabel);
    }
}
