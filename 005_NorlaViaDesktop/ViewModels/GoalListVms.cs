/*
 * Turns application-layer goal data into display rows for a Polish goals screen: realized
 * expenses, progress movements, suggestions, life-goal templates and monthly budget plans. Each
 * row type has a static From factory that copies identifiers and formats dates and amounts, using
 * pl-PL culture for display and invariant culture where text must stay machine-readable. Only the
 * budget row can change after creation: its planned amount raises change notifications through
 * ObservableObject. The template row also derives a suggested goal type, target amount and due
 * date from the template's category, cost-estimate JSON and horizon code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Goals;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Wiersz realizacji celu (Finanse → Cele) po polsku.</summary>
public sealed record GoalRealizedExpenseRowVm(
    long Id,
    string DateText,
    string AmountText,
    string AccountText)
{
    public static GoalRealizedExpenseRowVm From(GoalRealizedExpenseItem item)
    {
        // Dates use Polish month abbreviations with the "d MMM yyyy" pattern, and the currency
        // code is appended after the N2 amount. A null, empty or whitespace account name is shown
        // as an em dash.
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        return new GoalRealizedExpenseRowVm(
            item.Id,
            item.Date.ToString("d MMM yyyy", pl),
            $"{item.Amount.ToString("N2", pl)} {item.Currency}",
            string.IsNullOrWhiteSpace(item.AccountName) ? "—" : item.AccountName!);
    }
}

/// <summary>Wiersz ruchu postępu celu (wkład / wypłata) z nazwami po polsku.</summary>
public sealed record GoalMovementRowVm(
    int Id,
    string DateText,
    string AmountText,
    string NoteText)
{
    public static GoalMovementRowVm From(GoalMovementItem item)
    {
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // Unlike the realized-expense row, the date here uses invariant ISO form and no currency
        // is appended. A null note becomes an empty string.
        return new GoalMovementRowVm(
            item.Id,
            item.MovementDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            item.Amount.ToString("N2", pl),
            item.Note ?? string.Empty);
    }
}

/// <summary>Wskazówka dla listy celów.</summary>
public sealed class GoalSuggestionRowVm
{
    public required string Level { get; init; }
    public required string LevelLabel { get; init; }
    public required string Tone { get; init; }
    public required string Title { get; init; }
    public required string Text { get; init; }
    public string? CtaLabel { get; init; }
    public GoalSuggestionCta? Cta { get; init; }

    /// <summary>
    /// This depends on Cta, not CtaLabel, so a call to action with a null label still counts as
    /// present.
    /// </summary>
    public bool HasCta => Cta != null;

    public static GoalSuggestionRowVm From(GoalSuggestion suggestion) =>
        new()
        {
            Level = suggestion.Level,
            LevelLabel = UiTone.PolishSuggestionLevel(suggestion.Level),
            Tone = UiTone.FromSeverity(suggestion.Level),
            Title = suggestion.Title,
            Text = suggestion.Text,
            CtaLabel = suggestion.Cta?.Label,
            Cta = suggestion.Cta
        };
}

/// <summary>Szablon celu życiowego w kafelku.</summary>
public sealed class LifeGoalTemplateRowVm
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string AgeGroupLabel { get; init; }
    public required string CategoryLabel { get; init; }
    public required string HorizonLabel { get; init; }
    public required string MetaLine { get; init; }
    public required string Priority { get; init; }
    public required string SuggestedGoalType { get; init; }
    public required string SuggestedTargetText { get; init; }
    public required string SuggestedDueDateText { get; init; }
    public required string DisplayLabel { get; init; }
    public bool HasDescription { get; init; }

    public static LifeGoalTemplateRowVm From(LifeGoalTemplateItem item, LifeGoalTemplateMeta meta)
    {
        // When a key is missing, the out variable stays null. The ?? fallbacks below then show the
        // raw code in place of a label.
        meta.AgeGroups.TryGetValue(item.AgeGroup, out var ageLab);
        meta.Categories.TryGetValue(item.Category, out var catLab);
        meta.Horizons.TryGetValue(item.Horizon, out var hLab);

        decimal? target = EstimateTarget(item.CostEstimatePln);
        DateOnly? due = EstimateDue(item.Horizon);

        // INVESTING maps to INVEST and the listed spending categories map to EXPENSE. Any other
        // category, including an unknown one, falls back to SAVINGS.
        var goalType = item.Category switch
        {
            "INVESTING" => "INVEST",
            "TRANSPORT" or "EDUCATION" or "LIFESTYLE" or "DEBT" or "CARE" or "HOUSING" or "TRAVEL"
                or "HEALTH" or "FAMILY" or "LEGAL" => "EXPENSE",
            _ => "SAVINGS"
        };

        return new LifeGoalTemplateRowVm
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description,
            AgeGroupLabel = ageLab ?? item.AgeGroup,
            CategoryLabel = catLab ?? item.Category,
            HorizonLabel = hLab ?? item.Horizon,
            MetaLine = $"{catLab ?? item.Category} · {ageLab ?? item.AgeGroup} · {hLab ?? item.Horizon}",
            Priority = item.PriorityDefault,
            SuggestedGoalType = goalType,
            SuggestedTargetText = target?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            SuggestedDueDateText = due?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            DisplayLabel = $"{item.Name} · {catLab ?? item.Category} · {hLab ?? item.Horizon}",
            HasDescription = !string.IsNullOrWhiteSpace(item.Description)
        };
    }

    /// <summary>
    /// Expects a JSON object with numeric min and/or max properties. A non-object value, or one
    /// where neither property yields a decimal, gives null.
    /// </summary>
    private static decimal? EstimateTarget(System.Text.Json.JsonElement? cost)
    {
        if (cost == null || cost.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;

        decimal? min = null, max = null;
        if (cost.Value.TryGetProperty("min", out var pm) && pm.TryGetDecimal(out var mn))
            min = mn;
        if (cost.Value.TryGetProperty("max", out var pM) && pM.TryGetDecimal(out var mx))
            max = mx;

        if (min == null && max == null)
            return null;
        // The midpoint is rounded to two places away from zero, so min 1000 and max 1999.99 give
        // 1499.995, which becomes 1500.00.
        if (min != null && max != null)
            return decimal.Round((min.Value + max.Value) / 2m, 2, MidpointRounding.AwayFromZero);
        // Only one bound was read here, and that bound is used as the target.
        return min ?? max;
    }

    private static DateOnly? EstimateDue(string horizon)
    {
        // The date is relative to the local current day, so the same template gives a later date
        // on a later day. For example, MID_3_10Y adds five years. An unrecognized horizon gives
        // null, which becomes empty text.
        var today = DateOnly.FromDateTime(DateTime.Today);
        return horizon switch
        {
            "LT_12M" => today.AddMonths(12),
            "MID_1_3Y" => today.AddYears(2),
            "MID_3_10Y" => today.AddYears(5),
            "LONG_10Y_PLUS" => today.AddYears(15),
            _ => null
        };
    }
}

/// <summary>Wiersz budżetu (Finanse → Cele), edytowalna kwota planu.</summary>
public sealed class GoalBudgetPlanRowVm : ObservableObject
{
    public long Id { get; init; }
    public int CategoryId { get; init; }
    public required string PeriodText { get; init; }
    public required string SpentText { get; init; }
    public required string DiffText { get; init; }
    public required string ModeText { get; init; }
    public required string PaidText { get; init; }

    private string _plannedAmountText = string.Empty;

    /// <summary>
    /// This is the only editable, notifying property on the row. It holds raw text, and nothing in
    /// this class parses it back into a number.
    /// </summary>
    public string PlannedAmountText
    {
        get => _plannedAmountText;
        set => SetProperty(ref _plannedAmountText, value);
    }

    /// <summary>
    /// The month is zero-padded, so month 3 becomes "03". The planned amount uses invariant "0.##"
    /// so the editable field stays parseable, while spent and diff amounts use pl-PL N2 for
    /// display. IsPaid is shown as the Polish Tak or Nie.
    /// </summary>
    public static GoalBudgetPlanRowVm From(GoalBudgetPlanItem item) =>
        new()
        {
            Id = item.Id,
            CategoryId = item.CategoryId,
            PeriodText = $"{item.Year}-{item.Month:00}",
            PlannedAmountText = item.PlannedAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            SpentText = item.SpentAmount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")),
            DiffText = item.Diff.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")),
            ModeText = item.PlanMode,
            PaidText = item.IsPaid ? "Tak" : "Nie"
        };
}
