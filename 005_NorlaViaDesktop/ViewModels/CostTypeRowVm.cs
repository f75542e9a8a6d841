/*
 * Presents one cost type list item as a row. The enabled text and tone are fixed in the
 * constructor, and the other texts are derived from the item on each read.
 */
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class CostTypeRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public CostTypeRowVm(RentalCostTypeListItem source)
    {
        Source = source;
        EnabledText = source.IsEnabled ? "Aktywny" : "Wyłączony";
        EnabledTone = source.IsEnabled ? "success" : "neutral";
    }

    public RentalCostTypeListItem Source { get; }

    public string DisplayName => Source.Name;

    public string KindLabel => Source.KindLabel;

    /// <summary>
    /// A null or whitespace Unit is replaced by a placeholder.
    /// </summary>
    public string Unit
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Source.Unit)
                ? Source.Unit
                : "Brak jednostki";
        }
    }

    public string EnabledText { get; }

    public string EnabledTone { get; }

    public string SortOrderText => Source.SortOrder.ToString(Pl);

    /// <summary>
    /// Only a count of exactly 1 uses the singular form. Counts of 0, 2, 5 and all others share the
    /// same plural suffix.
    /// </summary>
    public string UsageText =>
        Source.ContractCostsCount == 1
            ? "1 użycie"
            : Source.ContractCostsCount.ToString(Pl) + " użyć";
}
