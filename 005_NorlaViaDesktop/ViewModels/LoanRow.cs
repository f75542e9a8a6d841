/*
 * Turns a LoanListItem into a record of display-ready strings, a progress ratio and tone keys for
 * a loan list entry. From divides paid and outstanding principal by the granted amount, derives
 * status and tones from Outstanding and IsActive, and picks an icon through LoanIconGlyph. Amounts
 * carry a fixed PLN suffix, and the original item stays reachable through Source.
 */
using System.Globalization;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed record LoanRow(
    LoanListItem Source,
    string BankName,
    string ProductName,
    string LoanType,
    string IconGlyph,
    string AmountGrantedText,
    string OutstandingText,
    string PrincipalPaidText,
    string RemainingShareLabel,
    string RateText,
    string TermText,
    string StatusLabel,
    string MaturityLabel,
    double ProgressRatio,
    string ProgressPercentLabel,
    string Tone,
    string StatusTone)
{
    public static LoanRow From(LoanListItem item, CultureInfo culture)
    {
        const string currencyCode = "PLN";
        // Repaid share is clamped to at most 1, and a zero or negative granted amount yields 0
        // instead of dividing by zero. For example, 50,000 paid of 200,000 gives 0.25, which is
        // shown as "25%".
        var progress = item.AmountGranted <= 0m
            ? 0d
            : Math.Min((double)(item.PrincipalPaid / item.AmountGranted), 1d);
        // Only the lower bound is clamped, so 150,000 outstanding of 200,000 gives "75,0% kwoty
        // początkowej" in pl-PL.
        var remainingShare = item.AmountGranted <= 0m
            ? 0d
            : Math.Max(0d, (double)(item.Outstanding / item.AmountGranted));
        var loanType = FinanceLabels.LoanType(item.LoanType);
        // A non-positive outstanding balance counts as repaid even when IsActive is true.
        var status = item.Outstanding <= 0m ? "Spłacony" : item.IsActive ? "Aktywny" : "Nieaktywny";
        // StatusTone is "success" for repaid or active loans. Tone is "success" only when the loan
        // is repaid.
        var statusTone = item.Outstanding <= 0m || item.IsActive ? "success" : "neutral";
        var tone = item.Outstanding <= 0m ? "success" : "neutral";
        return new LoanRow(
            item,
            item.BankName,
            item.ProductName,
            loanType,
            LoanIconGlyph(item.LoanType),
            $"{item.AmountGranted.ToString("N2", culture)} {currencyCode}",
            $"{item.Outstanding.ToString("N2", culture)} {currencyCode}",
            $"{item.PrincipalPaid.ToString("N2", culture)} {currencyCode}",
            $"{(remainingShare * 100d).ToString("N1", culture)}% kwoty początkowej",
            item.CurrentRate is { } rate ? rate.ToString("N2", culture) + "%" : "—",
            item.TermMonths.ToString(culture),
            status,
            item.MaturityDate?.ToString("d MMMM yyyy", culture) ?? "—",
            progress,
            (progress * 100d).ToString("N0", culture) + "%",
            tone,
            statusTone);
    }

    private static string LoanIconGlyph(string loanType)
    {
        var label = FinanceLabels.LoanType(loanType);
        // Matching on either the localized label or the raw type string picks a glyph. Anything
        // unmatched gets the default glyph.
        if (label.Contains("hipotecz", StringComparison.OrdinalIgnoreCase)
            || string.Equals(loanType, "Kredyt hipoteczny", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE80F";
        }

        if (label.Contains("studenc", StringComparison.OrdinalIgnoreCase)
            || string.Equals(loanType, "Kredyt studencki", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE7BE";
        }

        return "\uE8C7";
    }
}
