/*
 * Wraps one settlement list item for a settlements list. Draft state, status tone and a draft hint
 * are fixed in the constructor. Labels and the total are read from the item on each access.
 */
using System;
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class SettlementRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public SettlementRowVm(RentalSettlementListItem source)
    {
        Source = source;
        // Draft status is matched case-insensitively, and only drafts get the hint asking for
        // approval.
        IsDraft = string.Equals(source.Status, "DRAFT", StringComparison.OrdinalIgnoreCase);
        // CLOSED and any unrecognised status share the neutral tone.
        StatusTone = source.Status.ToUpperInvariant() switch
        {
            "DRAFT" => "warning",
            "APPROVED" => "info",
            "SENT" => "success",
            "CLOSED" => "neutral",
            _ => "neutral"
        };
        StatusHint = IsDraft ? "Wymaga zatwierdzenia" : string.Empty;
    }

    public RentalSettlementListItem Source { get; }

    public string PeriodLabel => Source.PeriodLabel;

    /// <summary>
    /// Only a null ContractNo falls back to the property and tenant names, so an empty contract
    /// number is shown as is.
    /// </summary>
    public string ContractLabel => Source.ContractNo ?? Source.PropertyName + " / " + Source.TenantName;

    public string PropertyName => Source.PropertyName;

    public string TenantName => Source.TenantName;

    public string StatusText => Source.StatusLabel;

    public string StatusTone { get; }

    public bool IsDraft { get; }

    public string StatusHint { get; }

    /// <summary>
    /// The total is suffixed with PLN and formatted with two decimals under pl-PL.
    /// </summary>
    public string TotalText => string.Create(Pl, $"{Source.TotalAmount:N2} PLN");

    /// <summary>
    /// The property name is preferred, and the tenant name stands in only when the property name is
    /// blank.
    /// </summary>
    public string ContextLine =>
        !string.IsNullOrWhiteSpace(Source.PropertyName)
            ? Source.PropertyName
            : Source.TenantName;
}
