/*
 * Presents one tenant list item as a row. The type tone and contract-count texts are fixed in the
 * constructor. A missing email or phone falls back to placeholder text on each read.
 */
using System;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class TenantRowVm
{
    public TenantRowVm(RentalTenantListItem source)
    {
        Source = source;
        // Only a COMPANY type, in any letter case, gets the info tone. Every other value gets the
        // success tone.
        TypeTone = string.Equals(source.TenantType, "COMPANY", StringComparison.OrdinalIgnoreCase)
            ? "info"
            : "success";
        // Exactly one active contract reads "1 aktywna", and any other count, including zero, uses
        // the "aktywne" form.
        ActiveContractsText = source.ActiveContractsCount == 1
            ? "1 aktywna"
            : source.ActiveContractsCount + " aktywne";
        TotalContractsText = source.ContractsCount + " łącznie";
        // Built from the two texts above, so 0 active of 2 contracts gives "0 aktywne · 2
        // łącznie".
        ContractsSummaryText = ActiveContractsText + " · " + TotalContractsText;
    }

    public RentalTenantListItem Source { get; }

    public string DisplayName => Source.Name;

    public string TypeLabel => Source.TypeLabel;

    public string TypeTone { get; }

    public string Email
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Source.Email)
                ? Source.Email
                : "Brak e-maila";
        }
    }

    public string Phone
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Source.Phone)
                ? Source.Phone
                : "Brak telefonu";
        }
    }

    public string ContractsText
    {
        get
        {
            // A compact ratio of active to all contracts, for example "1/4".
            return Source.ActiveContractsCount + "/" + Source.ContractsCount;
        }
    }

    public string ActiveContractsText { get; }

    public string TotalContractsText { get; }

    public string ContractsSummaryText { get; }
}
