/*
 * Turns one balance line item into display strings for a detail list, formatting every amount with
 * the given currency and giving liabilities the danger tone instead of neutral.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Wiersz szczegółu miesięcznego stanu bilansowego
/// (Fundusze / Oszczędności / Portfele / Pożyczki).
/// </summary>
public sealed record MonthlyStatusDetailRow(
    string Name,
    string TypeLabel,
    string ValueText,
    string Tone,
    bool HasBreakdown,
    string PositionsText,
    string CashText)
{
    /// <summary>
    /// HasBreakdown is true when either Positions or Cash is present. A missing part is still
    /// formatted as zero, so an item with only Cash of 50 shows 50 as cash and a formatted 0 as
    /// positions.
    /// </summary>
    public static MonthlyStatusDetailRow From(
        MonthlyStatusLineItem source,
        string currency,
        bool liabilityTone = false) =>
        new(
            Name: source.Name,
            TypeLabel: source.TypeLabel,
            ValueText: AccountPresentation.FormatMoney(source.Value, currency),
            Tone: liabilityTone ? UiTone.Danger : UiTone.Neutral,
            HasBreakdown: source.Positions is not null || source.Cash is not null,
            PositionsText: AccountPresentation.FormatMoney(source.Positions ?? 0m, currency),
            CashText: AccountPresentation.FormatMoney(source.Cash ?? 0m, currency));
}
