/*
 * Turns one rental contract list item into display strings for a contracts list. The constructor
 * fixes the status tone, the indefinite flag and the start and end date texts once. Name, rent and
 * the combined date text are computed on each read. DatesText reuses the precomputed date texts,
 * so it relies on the constructor having filled them.
 */
using System;
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class ContractRowVm
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ContractRowVm(RentalContractListItem source)
    {
        Source = source;
        // Status is matched case-insensitively through ToUpperInvariant, and any unrecognised
        // value falls back to the neutral tone.
        StatusTone = source.Status.ToUpperInvariant() switch
        {
            "ACTIVE" => "success",
            "ENDED" => "info",
            "CANCELLED" => "danger",
            _ => "neutral"
        };
        DateStartText = source.DateStart.ToString("yyyy-MM-dd", Pl);
        IsIndefinite = source.IsIndefinite;
        // Indefinite contracts ignore DateEnd entirely. Otherwise a missing end date gets its own
        // placeholder text.
        DateEndText = source.IsIndefinite
            ? "Umowa bezterminowa"
            : source.DateEnd?.ToString("yyyy-MM-dd", Pl) ?? "Brak daty końcowej";
        IsIndefiniteText = source.IsIndefinite ? "Umowa bezterminowa" : string.Empty;
    }

    public RentalContractListItem Source { get; }

    /// <summary>
    /// A ContractNo that is null, empty or whitespace falls back to the property and tenant names
    /// joined with a slash.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Source.ContractNo)
            ? Source.ContractNo!
            : Source.PropertyName + " / " + Source.TenantName;

    public string PropertyName => Source.PropertyName;

    public string TenantName => Source.TenantName;

    public string StatusText => Source.StatusLabel;

    public string StatusTone { get; }

    public string RentText => string.Create(Pl, $"{Source.RentAmount:N2} {Source.Currency}");

    public bool IsIndefinite { get; }

    public string DateStartText { get; }

    public string DateEndText { get; }

    public string IsIndefiniteText { get; }

    /// <summary>
    /// For indefinite contracts the end text is dropped, and the range becomes "Od" followed by the
    /// start date.
    /// </summary>
    public string DatesText =>
        IsIndefinite
            ? "Od " + DateStartText
            : DateStartText + " – " + DateEndText;
}
