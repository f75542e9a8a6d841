/*
 * Builds one row of the goal list from a GoalListItem, turning amounts, dates, statuses and
 * sources into Polish-formatted text, tone keys and flags. The static From factory does the
 * mapping, calling the helpers for realized-expense breakdown, cost variance, priority labels and
 * tones, then passing the results positionally into the record constructor. The computed
 * properties then combine those stored values into the lines and visibility flags the view binds
 * to, so they rely on From having normalized values such as the currency and source text.
 */
using System.Globalization;
using NorlaVia.Application.Goals;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Wiersz na liście celów.</summary>
public sealed record GoalRowVm(
    int Id,
    string DisplayName,
    string TypeText,
    string Status,
    string StatusText,
    string Priority,
    string PriorityText,
    string PriorityTone,
    string ProgressText,
    string CurrentAmountText,
    string TargetAmountText,
    string AmountLineText,
    string ProgressPctText,
    string RemainingText,
    decimal Remaining,
    decimal ProgressPct,
    DateOnly? DueDate,
    string SourceText,
    string SourceIconGlyph,
    IReadOnlyList<string> SourceKeys,
    string Currency,
    string DueText,
    string DueExtraText,
    double ProgressRatio,
    string Tone,
    string DueTone,
    bool IsDedicated,
    bool IsReadyToMark,
    bool CanMarkRealized,
    bool HasCoverageShortfall,
    string CoverageText,
    bool HasRealizedExpenses,
    string RealizedExpensesText,
    string RealizedCurrencyHint,
    string RealizedTransactionCountText,
    IReadOnlyList<GoalRealizedExpenseRowVm> RealizedExpenseRows,
    bool HasCostVariance,
    string CostVarianceText,
    string CostVarianceTone)
{
    /// <summary>
    /// Fixed pl-PL culture, so amounts get Polish grouping and a decimal comma whatever the machine
    /// culture is, e.g. 1234.5 with "N2" becomes "1 234,50".
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Both conditions are needed: From leaves CoverageText empty when CoverageOk is false but no
    /// shortfall amount is known.
    /// </summary>
    public bool ShowCoverage => HasCoverageShortfall && !string.IsNullOrWhiteSpace(CoverageText);
    public bool HasDueExtra => !string.IsNullOrWhiteSpace(DueExtraText);
    public bool HasRealizedCurrencyHint => !string.IsNullOrWhiteSpace(RealizedCurrencyHint);
    public bool HasRealizedExpenseRows => RealizedExpenseRows.Count > 0;
    public bool CanAddMovement => !IsDedicated;
    public bool ShowMarkAchievedPrimary => IsReadyToMark;
    /// <summary>
    /// At most one mark action is primary, and "achieved" wins when both could apply.
    /// </summary>
    public bool ShowMarkRealizedPrimary => CanMarkRealized && !IsReadyToMark;
    /// <summary>Osobna wpłata — nadal w menu „Więcej”, nie w wierszu.</summary>
    public bool ShowPayPrimary => false;

    /// <summary>Pozycja „Wpłata” w dropdownie (nie dla celów dedykowanych).</summary>
    public bool ShowPayInMenu => CanAddMovement;

    public bool HasPrimaryAction =>
        ShowMarkAchievedPrimary || ShowMarkRealizedPrimary;

    /// <summary>Etykieta na znaczniku statusu — spójna z flagą gotowości.</summary>
    public string StatusBadgeText =>
        IsReadyToMark ? "Gotowy" : StatusText;

    /// <summary>
    /// Compared case-insensitively, so "high" also adds the priority to the meta line.
    /// </summary>
    public bool ShowPriorityInMeta =>
        string.Equals(Priority, "HIGH", StringComparison.OrdinalIgnoreCase);

    public string TypePriorityLine =>
        ShowPriorityInMeta ? $"{TypeText} · {PriorityText}" : TypeText;

    /// <summary>
    /// The marker is appended only when SourceText does not already contain it, so it never appears
    /// twice.
    /// </summary>
    public string SourceDetailLine =>
        IsDedicated && !SourceText.Contains("Dedykowany", StringComparison.OrdinalIgnoreCase)
            ? $"{SourceText} · Dedykowany"
            : SourceText;

    public string CurrentAmountDisplay => $"{CurrentAmountText} {Currency}";
    public string TargetAmountDisplay => $"z {TargetAmountText}";

    public string MetaLine =>
        IsDedicated
            ? $"{TypeText} · {StatusText} · Dedykowany"
            : $"{TypeText} · {StatusText}";

    public static GoalRowVm From(GoalListItem item, string currency = "PLN")
    {
        // Overfunding (negative Remaining) is clamped to zero only for the text; the record's
        // Remaining still gets the raw value.
        var remaining = item.Remaining < 0 ? 0m : item.Remaining;
        var tone = ResolveTone(item);
        // The 0.009 tolerance treats sub-cent residue as zero. Remaining 0.005 with savings counts
        // as ready, but a goal with nothing saved is never ready.
        var ready = !GoalStatuses.IsFinished(item.Status)
                    && item.Remaining <= 0.009m
                    && item.CurrentAmount > 0.009m;
        // Feeds CanMarkRealized, so only achieved goals offer the realize action.
        var isAchieved = string.Equals(item.Status, "ACHIEVED", StringComparison.OrdinalIgnoreCase);
        // A null CoverageOk means unknown and is not treated as a shortfall.
        var coverageShortfall = item.CoverageOk == false;
        var coverageText = coverageShortfall && item.CoverageShortfall is { } shortfall
            ? $"Pokrycie: brakuje {shortfall.ToString("N2", Pl)} {currency}"
            : string.Empty;
        // A null DaysLeft matches neither relational pattern and falls to the empty case.
        // Examples: -3 gives "· po terminie", 12 gives "· za 12 dni", 31 gives nothing.
        var dueExtra = item.DaysLeft switch
        {
            < 0 => "· po terminie",
            <= 30 => $"· za {item.DaysLeft} dni",
            _ => string.Empty
        };
        // Keys take the form "kind:id" and are deduplicated case-insensitively, so the same source
        // listed twice in different casing counts once.
        var sourceKeys = item.Sources
            .Select(source => $"{source.SourceKind}:{source.SourceId}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var planCurrency = string.IsNullOrWhiteSpace(currency) ? "PLN" : currency;
        // Realized expenses of a cent or less are ignored, just like the readiness tolerance.
        var hasRealized = item.RealizedExpenses > 0.009m;
        var realizedText = hasRealized
            ? item.RealizedExpenses.ToString("N2", Pl) + " " + planCurrency
            : string.Empty;
        var realizedHint = BuildRealizedHint(item, planCurrency);
        var realizedHintText = realizedHint.hint;
        var txCountText = realizedHint.txCount;
        var realizedRows = realizedHint.rows;
        var costVariance = BuildCostVariance(item, planCurrency);
        // One icon glyph is used when any source is of kind PORTFOLIO, another otherwise.
        var tag = item.Sources.Any(s => string.Equals(s.SourceKind, "PORTFOLIO", StringComparison.OrdinalIgnoreCase))
            ? "\uE8CB"
            : "\uE825";
        var due = item.DueDate?.ToString("d MMM yyyy", Pl) ?? "Brak terminu";
        var remainingText = remaining > 0m
            ? $"pozostało {remaining.ToString("N2", Pl)} {planCurrency}"
            : "Cel finansowy osiągnięty";
        // Arguments are positional and must follow the record's parameter order. ProgressRatio
        // clamps ProgressPct/100 into 0..1, so 135% gives 1.0 and -5% gives 0.
        return new GoalRowVm(
            item.Id,
            item.Name,
            item.TypeLabel,
            item.Status,
            item.StatusLabel,
            item.Priority,
            PriorityLabel(item.Priority),
            ResolvePriorityTone(item.Priority),
            $"{item.CurrentAmount.ToString("N0", Pl)} / {item.TargetAmount.ToString("N0", Pl)} ({item.ProgressPct.ToString("N0", Pl)}%)",
            item.CurrentAmount.ToString("N2", Pl),
            item.TargetAmount.ToString("N2", Pl),
            $"{item.CurrentAmount.ToString("N2", Pl)} / {item.TargetAmount.ToString("N2", Pl)} {planCurrency}",
            item.ProgressPct.ToString("N0", Pl) + "%",
            remainingText,
            item.Remaining,
            item.ProgressPct,
            item.DueDate,
            string.IsNullOrWhiteSpace(item.SourceLabel) ? "Brak źródła" : item.SourceLabel,
            tag,
            sourceKeys,
            planCurrency,
            due,
            dueExtra,
            Math.Clamp((double)(item.ProgressPct / 100m), 0, 1),
            tone,
            ResolveDueTone(item),
            item.IsDedicated,
            ready,
            isAchieved,
            coverageShortfall,
            coverageText,
            hasRealized,
            realizedText,
            realizedHintText,
            txCountText,
            realizedRows,
            costVariance.hasVariance,
            costVariance.text,
            costVariance.tone);
    }

    /// <summary>
    /// Produces the currency hint, the transaction-count label and the detail rows, all empty when
    /// there is nothing to show.
    /// </summary>
    private static (string hint, string txCount, IReadOnlyList<GoalRealizedExpenseRowVm> rows) BuildRealizedHint(
        GoalListItem item,
        string planCurrency)
    {
        var groups = item.RealizedExpensesBreakdown;
        if (groups == null || groups.Count == 0)
        {
            return (string.Empty, string.Empty, Array.Empty<GoalRealizedExpenseRowVm>());
        }

        // Flattens every group's items, newest date first, with the higher Id first when dates
        // tie.
        var flatRows = groups
            .SelectMany(group => group.Items)
            .OrderByDescending(row => row.Date)
            .ThenByDescending(row => row.Id)
            .ToArray();

        // Groups can exist yet hold no items, which gives the same empty result.
        if (flatRows.Length == 0)
        {
            return (string.Empty, string.Empty, Array.Empty<GoalRealizedExpenseRowVm>());
        }

        // Any count other than one uses the "transakcje" form.
        var txCount = flatRows.Length == 1
            ? "1 transakcja"
            : $"{flatRows.Length} transakcje";

        // Trimmed and upper-cased so the comparisons and the displayed plan currency agree.
        var plan = string.IsNullOrWhiteSpace(planCurrency)
            ? "PLN"
            : planCurrency.Trim().ToUpperInvariant();

        // Plan-currency groups show only their total. Others add the converted amount: a EUR group
        // with Total 100 and TotalInPlanCurrency 430 reads "EUR 100,00 ≈ 430,00 PLN".
        var parts = groups.Select(group =>
        {
            if (string.Equals(group.Currency, plan, StringComparison.OrdinalIgnoreCase))
            {
                return $"{group.Currency}: {group.Total.ToString("N2", Pl)}";
            }

            return $"{group.Currency} {group.Total.ToString("N2", Pl)} ≈ {group.TotalInPlanCurrency.ToString("N2", Pl)} {plan}";
        });
        // A single group already in the plan currency needs no hint, because its total equals the
        // realized amount shown elsewhere.
        var hintText = groups.Count == 1 && string.Equals(groups[0].Currency, plan, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : string.Join(" · ", parts);

        // Rows keep the newest-first order set above.
        var rows = flatRows.Select(GoalRealizedExpenseRowVm.From).ToArray();

        return (hintText, txCount, rows);
    }

    private static (bool hasVariance, string text, string tone) BuildCostVariance(
        GoalListItem item,
        string currency)
    {
        // Both a status and an amount are required; otherwise nothing is shown.
        if (string.IsNullOrWhiteSpace(item.CostVarianceStatus) || item.CostVarianceAmount is null)
        {
            return (false, string.Empty, "neutral");
        }

        // Only the magnitude is shown; the status word carries the direction.
        var amount = Math.Abs(item.CostVarianceAmount ?? 0m);
        var amountText = amount.ToString("N2", Pl);

        // Statuses are matched case-sensitively, and any unknown value hides the line. "on_track"
        // omits the word "planu" after its percentage.
        return item.CostVarianceStatus switch
        {
            "savings" => (
                true,
                $"Plan vs realizacja: oszczędność {amountText} {currency}" +
                (item.CostUtilizationPct is { } pct1 ? $" ({pct1.ToString("N0", Pl)}% planu)" : string.Empty),
                "success"),
            "overspend" => (
                true,
                $"Plan vs realizacja: przekroczenie {amountText} {currency}" +
                (item.CostUtilizationPct is { } pct2 ? $" ({pct2.ToString("N0", Pl)}% planu)" : string.Empty),
                "danger"),
            "on_track" => (
                true,
                "Plan vs realizacja: zgodnie z planem" +
                (item.CostUtilizationPct is { } pct3 ? $" ({pct3.ToString("N0", Pl)}%)" : string.Empty),
                "info"),
            _ => (false, string.Empty, "neutral")
        };
    }

    /// <summary>
    /// Matched after upper-casing; an unrecognized priority is shown as given.
    /// </summary>
    private static string PriorityLabel(string priority) => priority.ToUpperInvariant() switch
    {
        "HIGH" => "Wysoki",
        "MEDIUM" => "Średni",
        "LOW" => "Niski",
        _ => priority
    };

    /// <summary>
    /// LOW and unknown priorities share the neutral tone.
    /// </summary>
    private static string ResolvePriorityTone(string priority) => priority.ToUpperInvariant() switch
    {
        "HIGH" => "danger",
        "MEDIUM" => "warning",
        _ => "neutral"
    };

    /// <summary>
    /// Order matters: finished or fully funded goals are "success" first, so a goal that is overdue
    /// but reaches 100% is still "success".
    /// </summary>
    private static string ResolveTone(GoalListItem item)
    {
        if (string.Equals(item.Status, "ACHIEVED", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Status, "REALIZED", StringComparison.OrdinalIgnoreCase)
            || item.ProgressPct >= 100m)
        {
            return "success";
        }

        // False for a null DaysLeft, so goals without a deadline are never overdue.
        if (item.DaysLeft is < 0)
        {
            return "danger";
        }

        // Example: 10 days left at 40% gives "warning". At 60% it falls through to "neutral",
        // below the 70% success line.
        if (item.CoverageOk == false
            || (item.DaysLeft is >= 0 and <= 30 && item.ProgressPct < 50m))
        {
            return "warning";
        }

        return item.ProgressPct >= 70m ? "success" : "neutral";
    }

    /// <summary>
    /// Uses the same thresholds as the due suffix in From, so the tone and the text agree.
    /// </summary>
    private static string ResolveDueTone(GoalListItem item) => item.DaysLeft switch
    {
        null => "neutral",
        < 0 => "danger",
        <= 30 => "warning",
        _ => "neutral"
    };
}
