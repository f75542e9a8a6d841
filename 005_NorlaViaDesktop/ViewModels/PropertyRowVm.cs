/*
 * Builds display strings for one rental property row. The activity text and tone and three
 * contract-count texts are composed once in the constructor. Address, area and the compact
 * active/total ratio are read from the wrapped item on each access. ContractsSummaryText joins the
 * two count texts, so those must be assigned before it.
 */
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class PropertyRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public PropertyRowVm(RentalPropertyListItem source)
    {
        Source = source;
        ActiveText = source.IsActive ? "Aktywny" : "Nieaktywny";
        ActiveTone = source.IsActive ? "success" : "neutral";
        // The singular form is used only for exactly one active contract. For example, 3 active of
        // 7 total gives the summary "3 aktywne · 7 łącznie".
        ActiveContractsText = source.ActiveContractsCount == 1
            ? "1 aktywna"
            : source.ActiveContractsCount + " aktywne";
        TotalContractsText = source.ContractsCount + " łącznie";
        ContractsSummaryText = ActiveContractsText + " · " + TotalContractsText;
    }

    public RentalPropertyListItem Source { get; }

    public string DisplayName => Source.Name;

    public string Address
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Source.Address)
                ? Source.Address
                : "Brak adresu";
        }
    }

    public string AreaText
    {
        get
        {
            // Area uses two decimals under pl-PL, so 54.5 becomes "54,50 m²", and a null area
            // shows a placeholder.
            return Source.AreaM2 is { } area
                ? area.ToString("N2", Pl) + " m²"
                : "Brak danych";
        }
    }

    public string ActiveText { get; }

    public string ActiveTone { get; }

    public string ContractsText
    {
        get
        {
            return Source.ActiveContractsCount + "/" + Source.ContractsCount;
        }
    }

    public string ActiveContractsText { get; }

    public string TotalContractsText { get; }

    public string ContractsSummaryText { get; }
}
