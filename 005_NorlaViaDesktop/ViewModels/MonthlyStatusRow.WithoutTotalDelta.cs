/*
 * Converts one month of the status timeline into a row of formatted strings: the month key, the
 * as-of date and the five balances in the report currency.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Wiersz osi czasu stanu miesięcznego.</summary>
public sealed record MonthlyStatusRow(
    string YearMonth,
    string AsOfText,
    string FundsText,
    string SavingsText,
    string PortfolioText,
    string LoansText,
    string TotalText)
{
    /// <summary>
    /// The as-of date uses a fixed day.month.four-digit-year pattern with Polish culture, so its
    /// text does not depend on the machine's culture. Each balance is formatted separately with the
    /// same currency.
    /// </summary>
    public static MonthlyStatusRow From(MonthlyStatusPoint point, string currency) =>
        new(
            point.YearMonth,
            point.AsOfDate.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")),
            AccountPresentation.FormatMoney(point.Funds, currency),
            AccountPresentation.FormatMoney(point.Savings, currency),
            AccountPresentation.FormatMoney(point.Portfolio, currency),
            AccountPresentation.FormatMoney(point.Loans, currency),
            AccountPresentation.FormatMoney(point.Total, currency));
}
