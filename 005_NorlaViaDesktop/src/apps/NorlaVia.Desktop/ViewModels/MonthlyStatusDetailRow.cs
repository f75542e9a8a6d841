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
    public static MonthlyStatusDetailRow From(
        MonthlyStatusLineItem source,
        string currency,
        bool liabilityTone = false) =>
        new(
            Name: source.Name,
            TypeLabel: source.TypeLabel,
            ValueText: AccountPresentation.FormatMoney(source.Value, currency),
            Tone: liabilityTone ? AccountTones.Negative : AccountTones.Neutral,
            HasBreakdown: source.HasBreakdown,
            PositionsText: AccountPresentation.FormatMoney(source.PositionsValue, currency),
            CashText: AccountPresentation.FormatMoney(source.CashValue, currency));
}
