/*
 * Formats one settlement line for display. It chooses a method label and a detail text from the
 * method snapshot stored on the item, and shows the amount with two decimals.
 */
using System;
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class SettlementItemRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public SettlementItemRowVm(RentalSettlementItemDetail source)
    {
        Source = source;
    }

    public RentalSettlementItemDetail Source { get; }

    public string Label => Source.Label;

    public string Method
    {
        get
        {
            // ADJUST is labelled here directly and is never passed on to the shared cost-method
            // labels.
            if (string.Equals(Source.MethodSnapshot, "ADJUST", StringComparison.OrdinalIgnoreCase))
            {
                return "Korekta";
            }

            return Ui.RentalLabels.CostMethod(Source.MethodSnapshot);
        }
    }

    public string DetailText
    {
        get
        {
        // Meter lines show consumption with two decimals, but only when Quantity is present.
        // Without a quantity, or for a method other than meter or person, the detail falls back to
        // the method label.
        if (string.Equals(Source.MethodSnapshot, "METER", StringComparison.OrdinalIgnoreCase)
            && Source.Quantity is { } qty)
        {
                return string.Create(Pl, $"Zużycie: {qty:N2}");
            }

        if (string.Equals(Source.MethodSnapshot, "PERSON", StringComparison.OrdinalIgnoreCase)
            && Source.Quantity is { } people)
        {
                // The N0 format rounds to a whole number, so a quantity of 2.6 shows as 3.
                return string.Create(Pl, $"Osób: {people:N0}");
            }

            return Method;
        }
    }

    public string AmountText => string.Create(Pl, $"{Source.Amount:N2}");
}
