/*
 * Converts cash-movement notes and amounts into display text for an investment cash view. Describe
 * parses notes of the form AUTO:KIND:ID with an optional suffix, where KIND is TRX, DIV or PF. It
 * builds the description from lookup dictionaries supplied by the caller and falls back to the
 * suffix or a generic label, while other notes are shown trimmed. SignedAmount sets the sign from
 * the movement type, and the helpers render money and dates in pl-PL.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NorlaVia.Desktop.ViewModels;

public static partial class InvestCashNoteFormatter
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    [GeneratedRegex("^AUTO:(TRX|DIV|PF):(\\d+)(?:\\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AutoNoteRegex();

    public static string SourceLabel(bool isAuto)
        => isAuto ? "Automatyczne" : "Ręczne";

    public static (string Description, string Reference) Describe(
        string? note,
        string movementType,
        IReadOnlyDictionary<long, (string TxType, long Quantity, string? Symbol)>? transactionsById = null,
        IReadOnlyDictionary<long, string>? dividendSymbolsById = null)
    {
        if (string.IsNullOrWhiteSpace(note))
            return (string.Empty, string.Empty);

        var trimmed = note.Trim();
        var match = AutoNoteRegex().Match(trimmed);
        if (!match.Success)
            return (trimmed, string.Empty);

        // Uppercasing lets a lowercase note such as auto:trx:5 reach the switch cases, and the
        // reference then reads TRX:5.
        var kind = match.Groups[1].Value.ToUpperInvariant();
        var id = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var suffix = match.Groups[3].Success ? match.Groups[3].Value.Trim() : string.Empty;
        var reference = $"{kind}:{id}";

        switch (kind)
        {
            // A known transaction takes priority: SELL maps to the sale verb and any other type to
            // purchase, and the stored symbol is preferred over the note suffix.
            case "TRX" when transactionsById is not null && transactionsById.TryGetValue(id, out var tx):
            {
                var verb = string.Equals(tx.TxType, "SELL", StringComparison.OrdinalIgnoreCase) ? "Sprzedaż" : "Zakup";
                var symbol = string.IsNullOrWhiteSpace(tx.Symbol) ? suffix : tx.Symbol;
                var description = string.IsNullOrWhiteSpace(symbol)
                    ? $"{verb} instrumentu"
                    : $"{verb} {tx.Quantity.ToString(CultureInfo.InvariantCulture)} akcji {symbol}";
                return (description, reference);
            }
            // Without a lookup hit, the verb is inferred from the cash direction, so a DEPOSIT is
            // treated as proceeds of a sale.
            case "TRX":
            {
                var verb = string.Equals(movementType, "DEPOSIT", StringComparison.OrdinalIgnoreCase)
                    ? "Sprzedaż"
                    : "Zakup";
                return (string.IsNullOrWhiteSpace(suffix) ? "Operacja na instrumencie" : $"{verb} {suffix}", reference);
            }
            // For dividends the note suffix wins, and the dictionary is consulted only when the
            // suffix is blank.
            case "DIV":
            {
                var symbol = suffix;
                if (string.IsNullOrWhiteSpace(symbol) &&
                    dividendSymbolsById is not null &&
                    dividendSymbolsById.TryGetValue(id, out var divSym))
                {
                    symbol = divSym;
                }
                return (string.IsNullOrWhiteSpace(symbol) ? "Dywidenda" : $"Dywidenda {symbol}", reference);
            }
            case "PF":
                return ("Korekta portfela", reference);
            default:
                return (trimmed, reference);
        }
    }

    /// <summary>
    /// WITHDRAW forces a negative value and ADJUST keeps the caller's sign. Every other type is
    /// made positive, so DEPOSIT with -50 gives 50.
    /// </summary>
    public static decimal SignedAmount(string movementType, decimal amount)
    {
        if (string.Equals(movementType, "WITHDRAW", StringComparison.OrdinalIgnoreCase))
            return -Math.Abs(amount);

        if (string.Equals(movementType, "ADJUST", StringComparison.OrdinalIgnoreCase))
            return amount;

        return Math.Abs(amount);
    }

    public static string FormatSignedAmount(string movementType, decimal amount)
        => FormatSignedMoney(SignedAmount(movementType, amount));

    /// <summary>
    /// Only positive values get a plus sign. Negatives take their minus from N2 formatting, and
    /// zero shows no sign.
    /// </summary>
    public static string FormatSignedMoney(decimal value)
        => (value > 0 ? "+" : string.Empty) + value.ToString("N2", Pl) + " PLN";

    public static string FormatPolishDate(DateOnly date)
        => date.ToString("d MMM yyyy", Pl);
}
