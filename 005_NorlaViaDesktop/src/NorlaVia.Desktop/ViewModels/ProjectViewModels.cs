using System.Globalization;
using NorlaVia.Application.Projects;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Wiersz listy projektów (P2.18 karta — odczyt danych).</summary>
public sealed class ProjectRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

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

    public string DatesText =>
        HasStartDate && HasEndDate ? DateRangeHint :
        HasStartDate ? $"{DateRangeHint} / bez daty końcowej" :
        HasEndDate ? DateRangeHint :
        "Brak terminu";

    /// <summary>Komunikat: data zakończenia tylko gdy jest start (W3.63 / K-07.5).</summary>
    public bool ShowMissingEndDate => HasStartDate && !HasEndDate;

    private static string RemainingLabel(int remaining) =>
        remaining == 1 ? "1 pozycja pozostała" : $"{remaining} pozycji pozostało";
}

/// <summary>Wiersz pozycji projektu (P2.18 G3.5 — odczyt).</summary>
public sealed class ProjectItemRowVm
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ProjectItemDetail Source { get; }

    public string Name => Source.Name;

    public string Type => Source.Type;

    public string TypeLabel { get; }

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
