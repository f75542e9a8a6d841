/*
 * Turns one monthly status point from the finance layer into a row of ready-to-display strings.
 * Every amount is formatted with the caller's currency, and the as-of date is written
 * day.month.year. The total's change becomes signed text, a tone and a trend glyph, so the view
 * binds only strings and does no formatting itself.
 */
using NorlaVia.Desktop.Ui;
using System.Globalization;

namespace NorlaVia.Desktop.ViewModels;

public sealed record MonthlyStatusRow(
    string YearMonth,
    string AsOfText,
    string FundsText,
    string SavingsText,
    string PortfolioText,
    string LoansText,
    string TotalText,
    string TotalDeltaText,
    string TotalTone,
    string TrendGlyph)
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public static MonthlyStatusRow From(
        Application.Finance.MonthlyStatusPoint point, string currency)
    {
        // Only a positive change gets an explicit plus, e.g. 150 becomes "+" followed by the
        // formatted 150; zero gets no prefix.
        var deltaPrefix = point.TotalDelta.Absolute > 0 ? "+" : string.Empty;
        var deltaText = deltaPrefix +
                        AccountPresentation.FormatMoney(point.TotalDelta.Absolute, currency);
        // Direction is matched case-sensitively, so anything other than exactly "UP" or "DOWN",
        // null included, gets the third glyph.
        var glyph = point.TotalDelta.Direction switch
        {
            "UP" => "\uE74A",
            "DOWN" => "\uE74B",
            _ => "\uE76C"
        };
        return new MonthlyStatusRow(
            point.YearMonth,
            point.AsOfDate.ToString("dd.MM.yyyy", Pl),
            AccountPresentation.FormatMoney(point.Funds, currency),
            AccountPresentation.FormatMoney(point.Savings, currency),
            AccountPresentation.FormatMoney(point.Portfolio, currency),
            AccountPresentation.FormatMoney(point.Loans, currency),
            AccountPresentation.FormatMoney(point.Total, currency),
            deltaText,
            UiTone.FromSigned(point.TotalDelta.Absolute),
            glyph);
    }
}
