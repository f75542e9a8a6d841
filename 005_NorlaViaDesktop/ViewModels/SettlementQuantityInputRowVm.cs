/*
 * Backs one editable quantity field in a settlement form. The constructor copies the input's id,
 * method, labels, previous meter reading and rate, and seeds the text box with the current value
 * formatted for pl-PL. Each change to ValueText through the toolkit-generated setter raises a
 * notification for HintText, which rebuilds the hint by parsing the typed text. Meter rows compare
 * the parsed reading with the previous one, person rows show the rate, and all other methods ask
 * for an invoice amount.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class SettlementQuantityInputRowVm : ObservableObject
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The generated ValueText property wraps this field. The constructor writes the field
    /// directly, so seeding the initial value raises no change notification.
    /// </summary>
    [ObservableProperty]
    private string? _valueText;

    private readonly string? _unit;

    public SettlementQuantityInputRowVm(RentalSettlementQuantityInput source)
    {
        CostTypeId = source.CostTypeId;
        Label = source.Label;
        Method = source.Method;
        MethodLabel = Ui.RentalLabels.CostMethod(source.Method);
        InputLabel = Ui.RentalLabels.QuantityInputLabel(source.Method);
        UnitSuffix = Ui.RentalLabels.QuantityUnitSuffix(source.Method, source.Unit);
        PreviousMeterReading = source.PreviousMeterReading;
        Rate = source.Rate;
        // A null current value leaves the box empty rather than showing zero.
        _valueText = source.CurrentValue?.ToString("N2", Pl) ?? string.Empty;
        _unit = source.Unit;
    }

    public long CostTypeId { get; }

    public string Label { get; }

    public string Method { get; }

    public string MethodLabel { get; }

    public string InputLabel { get; }

    public string? UnitSuffix { get; }

    public bool HasUnitSuffix => !string.IsNullOrWhiteSpace(UnitSuffix);

    public decimal? PreviousMeterReading { get; }

    public decimal? Rate { get; }

    /// <summary>Krótka podpowiedź pod polem (poprzedni odczyt / zużycie).</summary>
    public string HintText => BuildHint();

    /// <summary>
    /// HintText has no backing field, so this notification is what makes the view re-read it after
    /// each edit of the value.
    /// </summary>
    partial void OnValueTextChanged(string? value)
    {
        OnPropertyChanged(nameof(HintText));
    }

    private string BuildHint()
    {
        if (string.Equals(Method, "METER", StringComparison.OrdinalIgnoreCase))
        {
            var prev = PreviousMeterReading is { } p
                ? p.ToString("N2", Pl)
                : "brak";
            // The unit is trimmed, prefixed with a space and appended to every figure in the meter
            // hint. It is omitted when blank.
            var unit = string.IsNullOrWhiteSpace(_unit) ? string.Empty : " " + _unit!.Trim();
            var rateText = Rate is { } r
                ? " · stawka " + r.ToString("N4", Pl) + unit
                : string.Empty;

            // A reading below the previous one, for example 12 after 950, produces a
            // meter-replacement notice saying consumption will be the current reading itself (12).
            // With no parsable input or no previous reading, the general formula hint is shown
            // instead.
            if (TryParseValue() is { } current && PreviousMeterReading is { } prevValue && current < prevValue)
            {
                return string.Create(
                    Pl,
                    $"Bieżący odczyt jest mniejszy niż poprzedni ({prevValue:N2}{unit}). Przy przeliczeniu zużycie = {current:N2}{unit} (wymiana licznika).");
            }

            return $"Poprzedni odczyt: {prev}{unit}{rateText}. Zużycie = bieżący − poprzedni (przy wymianie licznika: zużycie = bieżący).";
        }

        if (string.Equals(Method, "PERSON", StringComparison.OrdinalIgnoreCase))
        {
            return Rate is { } r
                ? string.Create(Pl, $"Stawka {r:N2} × liczba osób.")
                : "Podaj liczbę osób (domyślnie 1).";
        }

        return "Podaj kwotę z faktury dostawcy.";
    }

    private decimal? TryParseValue()
    {
        if (string.IsNullOrWhiteSpace(ValueText))
        {
            return null;
        }

        // Regular and non-breaking spaces are stripped first, so grouped text such as the seeded
        // "1 234,50" can parse back.
        var normalized = ValueText.Replace('\u00A0', ' ').Replace(" ", string.Empty);
        // Commas are first turned into points and parsed under invariant rules, so "1234,5"
        // becomes 1234.5. The pl-PL attempt is a second chance for text the first pass rejects,
        // and null is returned when both fail.
        if (decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, Inv, out var inv))
        {
            return inv;
        }

        if (decimal.TryParse(normalized, NumberStyles.Number, Pl, out var pl))
        {
            return pl;
        }

        return null;
    }
}
