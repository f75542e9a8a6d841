/*
 * Provides Polish labels, hints and option lists for rentals: tenant types, contract and
 * settlement statuses, cost methods, payment timing and month names. Every code lookup upper-cases
 * its input before matching, so casing never matters. The plain label lookups return a dash for
 * null or blank input and the raw text for unknown codes. Option lists pair each stored code with
 * its label, either fixed here or built from codes the caller supplies through FromCodes.
 */
using System.Globalization;

namespace NorlaVia.Desktop.Ui;

public static class RentalLabels
{
    /// <summary>
    /// Shared by PayableOptions and the Payable switch, so the stored codes and the matched
    /// patterns stay identical.
    /// </summary>
    public const string PayablePostpaid = "POSTPAID";
    public const string PayablePrepaid = "PREPAID";

    public static IReadOnlyList<UiCodeOption> PayableOptions { get; } =
    [
        new(PayablePostpaid, Payable(PayablePostpaid)),
        new(PayablePrepaid, Payable(PayablePrepaid))
    ];

    /// <summary>
    /// Month option codes are the invariant digits "1" to "12" with no leading zeros, each labelled
    /// by MonthName.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> MonthOptions { get; } = Enumerable.Range(1, 12)
        .Select(month => new UiCodeOption(
            month.ToString(CultureInfo.InvariantCulture),
            MonthName(month)))
        .ToArray();

    public static string TenantType(string? type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "PERSON" => "Osoba fizyczna",
        "COMPANY" => "Firma",
        _ => string.IsNullOrWhiteSpace(type) ? "—" : type
    };

    public static string ContractStatus(string? status) => (status ?? string.Empty).ToUpperInvariant() switch
    {
        "DRAFT" => "Robocza",
        "ACTIVE" => "Aktywna",
        "ENDED" => "Zakończona",
        "CANCELLED" => "Anulowana",
        _ => string.IsNullOrWhiteSpace(status) ? "—" : status
    };

    public static string CostMethod(string? method) => (method ?? string.Empty).ToUpperInvariant() switch
    {
        "FIXED" => "Kwota stała",
        "AREA" => "Według powierzchni",
        "PERSON" => "Na osobę",
        "METER" => "Według licznika",
        "INVOICE" => "Według faktury",
        _ => string.IsNullOrWhiteSpace(method) ? "—" : method
    };

    public static string SettlementStatus(string? status) => (status ?? string.Empty).ToUpperInvariant() switch
    {
        "DRAFT" => "Robocze",
        "APPROVED" => "Zatwierdzone",
        "SENT" => "Wysłane",
        "CLOSED" => "Zamknięte",
        _ => string.IsNullOrWhiteSpace(status) ? "—" : status
    };

    public static string Payable(string? payable) => (payable ?? string.Empty).ToUpperInvariant() switch
    {
        PayablePostpaid => "Płatne z dołu",
        PayablePrepaid => "Płatne z góry",
        _ => string.IsNullOrWhiteSpace(payable) ? "—" : payable
    };

    /// <summary>
    /// Unknown or missing methods get a prompt to choose a method instead of a dash.
    /// </summary>
    public static string CostMethodHint(string? method) => (method ?? string.Empty).ToUpperInvariant() switch
    {
        "FIXED" => "Ta sama kwota zostanie doliczona w każdym okresie rozliczeniowym.",
        "AREA" => "Kwota wynika ze stawki i powierzchni lokalu.",
        "PERSON" => "Kwota wynika ze stawki i liczby osób.",
        "METER" => "Kwota wynika ze zużycia na liczniku.",
        "INVOICE" => "Kwota wynika z faktury dostawcy.",
        _ => "Wybierz sposób naliczania składnika w rozliczeniach."
    };

    /// <summary>
    /// FIXED, AREA and unknown methods all fall back to the generic label "Wartość".
    /// </summary>
    public static string QuantityInputLabel(string? method) => (method ?? string.Empty).ToUpperInvariant() switch
    {
        "PERSON" => "Liczba osób",
        "METER" => "Odczyt bieżący",
        "INVOICE" => "Kwota faktury",
        _ => "Wartość"
    };

    /// <summary>
    /// INVOICE always shows PLN whatever the unit is. PERSON uses the trimmed unit, or "os." when
    /// the unit is blank. Any other method shows the trimmed unit or nothing: METER with " kWh "
    /// gives "kWh", and with null it gives an empty string.
    /// </summary>
    public static string QuantityUnitSuffix(string? method, string? unit) => (method ?? string.Empty).ToUpperInvariant() switch
    {
        "INVOICE" => "PLN",
        "PERSON" => string.IsNullOrWhiteSpace(unit) ? "os." : unit.Trim(),
        _ => string.IsNullOrWhiteSpace(unit) ? string.Empty : unit.Trim()
    };

    /// <summary>
    /// Numbers outside 1 to 12 come back as their invariant digits, so 13 gives "13" and 0 gives
    /// "0".
    /// </summary>
    public static string MonthName(int month) => month switch
    {
        1 => "Styczeń",
        2 => "Luty",
        3 => "Marzec",
        4 => "Kwiecień",
        5 => "Maj",
        6 => "Czerwiec",
        7 => "Lipiec",
        8 => "Sierpień",
        9 => "Wrzesień",
        10 => "Październik",
        11 => "Listopad",
        12 => "Grudzień",
        _ => month.ToString(CultureInfo.InvariantCulture)
    };

    public static IReadOnlyList<UiCodeOption> TenantTypeOptionsFrom(IEnumerable<string> codes) =>
        FromCodes(codes, TenantType);

    public static IReadOnlyList<UiCodeOption> ContractStatusOptionsFrom(IEnumerable<string> codes) =>
        FromCodes(codes, ContractStatus);

    public static IReadOnlyList<UiCodeOption> CostMethodOptionsFrom(IEnumerable<string> codes) =>
        FromCodes(codes, CostMethod);

    public static IReadOnlyList<UiCodeOption> SettlementStatusOptionsFrom(IEnumerable<string> codes) =>
        FromCodes(codes, SettlementStatus);

    /// <summary>
    /// Keeps the order and any duplicates of the given codes. The array is built eagerly, so later
    /// changes to the source sequence do not affect it.
    /// </summary>
    public static IReadOnlyList<UiCodeOption> FromCodes(IEnumerable<string> codes, Func<string, string> label) =>
        codes.Select(code => new UiCodeOption(code, label(code))).ToArray();
}
