/*
 * Maps the upper-case codes used in finance data to Polish display labels, in two forms. Fixed
 * lists of UiCodeOption serve as picker options, and functions turn a single code into its label.
 * The lookup functions compare case-insensitively by upper-casing with the invariant culture. They
 * return a dash for null or blank input and return unknown codes unchanged. Option lists and
 * lookup functions hold their label texts separately, so the same label appears in both places.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace NorlaVia.Desktop.Ui;

/// <summary>
/// Pairs a stored code with its label. ToString returns the label, so a control that shows an
/// item's string shows the label rather than the code.
/// </summary>
public sealed record UiCodeOption(string Code, string Label)
{
    public override string ToString() => Label;
}

public static class FinanceLabels
{
    public static IReadOnlyList<UiCodeOption> TransactionTypeOptions { get; } =
    [
        new("EXPENSE", "Wydatek"),
        new("INCOME", "Przychód"),
        new("TRANSFER", "Transfer")
    ];

    public static IReadOnlyList<UiCodeOption> CategoryKindOptions { get; } =
    [
        new("EXPENSE", "Wydatek"),
        new("INCOME", "Przychód")
    ];

    /// <summary>
    /// This class has no lookup function for loan payment kind, interest method or summary scope
    /// codes, so their lists are the only place those labels live.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> LoanPaymentKindOptions { get; } =
    [
        new("PLAN", "Spłata planowa (rata)"),
        new("PREPAY", "Nadpłata")
    ];

    public static IReadOnlyList<UiCodeOption> LoanInstallmentTypeOptions { get; } =
    [
        new("EQUAL", "Raty równe"),
        new("DECREASING", "Raty malejące")
    ];

    public static IReadOnlyList<UiCodeOption> LoanOverpaymentModeOptions { get; } =
    [
        new("REDUCE_TERM", "Skróć okres"),
        new("REDUCE_PAYMENT", "Obniż ratę")
    ];

    /// <summary>
    /// Each lookup upper-cases its input first, so "reduce_term" also maps. An unknown value such
    /// as "x1" is returned as given, not upper-cased.
    /// </summary>
    public static string LoanOverpaymentMode(string? mode)
        => (mode ?? string.Empty).ToUpperInvariant() switch
        {
            "REDUCE_TERM" => "Skróć okres",
            "REDUCE_PAYMENT" => "Obniż ratę",
            _ => string.IsNullOrWhiteSpace(mode) ? "—" : mode
        };

    public static string LoanInstallmentType(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "EQUAL" => "Raty równe",
            "DECREASING" => "Raty malejące",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    /// <summary>
    /// Works on free-text names rather than codes. An exact case-insensitive match or a substring
    /// match turns the name into one of three fixed labels. The checks run in order, so a value
    /// containing both "hipotecz" and "gotówk" gets the first label. Text that matches nothing is
    /// returned as is.
    /// </summary>
    public static string LoanType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type)) return "—";
        if (string.Equals(type, "Kredyt hipoteczny", StringComparison.OrdinalIgnoreCase) || type.Contains("hipotecz", StringComparison.OrdinalIgnoreCase)) return "Kredyt hipoteczny";
        if (string.Equals(type, "Pożyczka/kredyt gotówkowa", StringComparison.OrdinalIgnoreCase) || type.Contains("gotówk", StringComparison.OrdinalIgnoreCase)) return "Kredyt gotówkowy";
        if (string.Equals(type, "Kredyt studencki", StringComparison.OrdinalIgnoreCase) || type.Contains("studenc", StringComparison.OrdinalIgnoreCase)) return "Kredyt studencki";
        return type;
    }

    public static IReadOnlyList<UiCodeOption> LoanInterestMethodOptions { get; } =
    [
        new("MONTHLY", "Miesięczne (r/12)"),
        new("DAILY", "Dzienne (ACT/365)")
    ];

    public static IReadOnlyList<UiCodeOption> BudgetFrequencyOptions { get; } =
    [
        new("MONTHLY", "Miesięczna"),
        new("QUARTERLY", "Kwartalna"),
        new("YEARLY", "Roczna"),
        new("CUSTOM", "Niestandardowa")
    ];

    public static IReadOnlyList<UiCodeOption> BudgetDistributionOptions { get; } =
    [
        new("FULL", "Pełna kwota"),
        new("EQUAL", "Równy podział"),
        new("SPREAD12", "Rozłożona na 12 miesięcy")
    ];

    public static IReadOnlyList<UiCodeOption> AccountTypeOptions { get; } =
    [
        new("CASH", "Gotówka"),
        new("BANK", "Konto bankowe"),
        new("CARD", "Konto karty"),
        new("SAVINGS", "Konto oszczędnościowe"),
        new("LOAN", "Kredyt lub pożyczka"),
        new("OTHER", "Inne konto")
    ];

    public static IReadOnlyList<UiCodeOption> AccountCardTypeOptions { get; } =
    [
        new("DEBIT", "Karta debetowa"),
        new("CREDIT", "Karta kredytowa"),
        new("PREPAID", "Karta przedpłacona")
    ];

    public static string AccountType(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "CASH" => "Gotówka",
            "BANK" => "Konto bankowe",
            "CARD" => "Konto karty",
            "SAVINGS" => "Konto oszczędnościowe",
            "LOAN" => "Kredyt lub pożyczka",
            "OTHER" => "Inne konto",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    public static string AccountCardType(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "DEBIT" => "Karta debetowa",
            "CREDIT" => "Karta kredytowa",
            "PREPAID" => "Karta przedpłacona",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    public static string TransactionType(string? type)
        => (type ?? string.Empty).ToUpperInvariant() switch
        {
            "INCOME" => "Przychód",
            "EXPENSE" => "Wydatek",
            "TRANSFER" => "Transfer",
            _ => string.IsNullOrWhiteSpace(type) ? "—" : type
        };

    public static string CategoryKind(string? kind)
        => (kind ?? string.Empty).ToUpperInvariant() switch
        {
            "INCOME" => "Przychód",
            "EXPENSE" => "Wydatek",
            _ => string.IsNullOrWhiteSpace(kind) ? "—" : kind
        };

    public static string BudgetFrequency(string? frequency)
        => (frequency ?? string.Empty).ToUpperInvariant() switch
        {
            "MONTHLY" => "Miesięczna",
            "QUARTERLY" => "Kwartalna",
            "YEARLY" => "Roczna",
            "CUSTOM" => "Niestandardowa",
            _ => string.IsNullOrWhiteSpace(frequency) ? "—" : frequency
        };

    public static string BudgetDistribution(string? distribution)
        => (distribution ?? string.Empty).ToUpperInvariant() switch
        {
            "FULL" => "Pełna kwota",
            "EQUAL" => "Równy podział",
            "SPREAD12" => "Rozłożona na 12 miesięcy",
            _ => string.IsNullOrWhiteSpace(distribution) ? "—" : distribution
        };

    /// <summary>
    /// Codes are month numbers from 1 written as strings, so the label for month m sits at index m
    /// - 1. MonthName relies on that order.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> MonthOptions { get; } =
    [
        new("1", "Styczeń"), new("2", "Luty"), new("3", "Marzec"), new("4", "Kwiecień"),
        new("5", "Maj"), new("6", "Czerwiec"), new("7", "Lipiec"), new("8", "Sierpień"),
        new("9", "Wrzesień"), new("10", "Październik"), new("11", "Listopad"), new("12", "Grudzień")
    ];

    /// <summary>
    /// Out-of-range months are not rejected but shown as their number in invariant digits, so 13
    /// becomes "13" and 0 becomes "0".
    /// </summary>
    public static string MonthName(int month)
        => month < 1 || month > 12 ? month.ToString(CultureInfo.InvariantCulture) : MonthOptions[month - 1].Label;

    /// <summary>
    /// Unlike the other lists in this class, these codes are lower-case.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> SummaryScopeOptions { get; } =
    [
        new("month", "Miesiąc"),
        new("year", "Rok")
    ];
}
