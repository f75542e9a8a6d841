/*
 * Turns rows of a bank statement spreadsheet into parsed transaction rows. FindHeaderRow scans the
 * top rows with MapHeaders, which normalizes each header cell and looks it up in an alias table.
 * The caller then passes the resulting column map to ParseRow for each data row after the header.
 * ParseRow needs a date and a non-zero amount, reading either one signed amount column or separate
 * debit and credit columns, and derives the transaction type from the sign. NormalizeMatchText
 * makes header matching independent of case, Polish diacritics and punctuation, and ParseAmount
 * accepts both comma and dot decimal styles.
 */
using System.Globalization;
using System.Text;
using NorlaVia.Application.Finance;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// Rozpoznaje nagłówek wyciągu bankowego (.xlsx, wiersze z <see cref="SimpleXlsxReader"/>) i zamienia wiersze
/// na transakcje. Obsługiwane układy: Millennium (Data transakcji, Opis, Obciążenia/Uznania) oraz PKO BP
/// (Data operacji, Kwota, Opis transakcji). Daty przychodzą jako liczby seryjne Excela albo tekst.
/// </summary>
internal static class BankStatementRowParser
{
    /// <summary>
    /// These are internal field keys used in the column map, independent of any bank's header text.
    /// </summary>
    private const string DateColumn = "date";
    private const string DescriptionColumn = "description";
    private const string AmountColumn = "amount";
    private const string DebitColumn = "debit";
    private const string CreditColumn = "credit";
    private const string PayeeColumn = "payee";
    private const string BankTypeColumn = "bank_type";

    /// <summary>
    /// Only the first 50 rows are searched; a header placed lower yields -1.
    /// </summary>
    private const int HeaderSearchRows = 50;

    /// <summary>
    /// Keys must be in normalized form because lookups use NormalizeMatchText output: "Obciążenia"
    /// becomes "obciazenia" and "Odbiorca/Zleceniodawca" becomes "odbiorca zleceniodawca".
    /// </summary>
    private static readonly Dictionary<string, string> HeaderAliases = new(StringComparer.Ordinal)
    {
        ["data transakcji"] = DateColumn,
        ["data operacji"] = DateColumn,
        ["opis"] = DescriptionColumn,
        ["opis transakcji"] = DescriptionColumn,
        ["kwota"] = AmountColumn,
        ["obciazenia"] = DebitColumn,
        ["uznania"] = CreditColumn,
        ["odbiorca zleceniodawca"] = PayeeColumn,
        ["nadawca odbiorca"] = PayeeColumn,
        ["rodzaj transakcji"] = BankTypeColumn,
        ["typ transakcji"] = BankTypeColumn,
    };

    /// <summary>
    /// These formats are tried in invariant culture after any time part has been cut off.
    /// </summary>
    private static readonly string[] DateFormats =
        ["yyyy-MM-dd", "dd.MM.yyyy", "dd-MM-yyyy", "yyyy.MM.dd", "dd/MM/yyyy", "yyyy/MM/dd"];

    /// <summary>Indeks wiersza nagłówka (data, opis i kwota lub obciążenia/uznania); -1, gdy go nie ma.</summary>
    public static int FindHeaderRow(IReadOnlyList<IReadOnlyList<string?>> rows)
    {
        for (var index = 0; index < Math.Min(rows.Count, HeaderSearchRows); index++)
        {
            var map = MapHeaders(rows[index]);
            // Payee and type columns are optional. A header needs a date, a description and at
            // least one of the amount, debit or credit columns.
            if (map[DateColumn] is not null
                && map[DescriptionColumn] is not null
                && (map[AmountColumn] is not null || map[DebitColumn] is not null || map[CreditColumn] is not null))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Numer kolumny dla każdego pola wyciągu (null, gdy kolumny nie ma); wygrywa pierwsza pasująca.</summary>
    public static Dictionary<string, int?> MapHeaders(IReadOnlyList<string?> header)
    {
        // All keys are pre-seeded with null, so callers can index any field without a missing-key
        // error.
        var map = new Dictionary<string, int?>(StringComparer.Ordinal)
        {
            [DateColumn] = null,
            [DescriptionColumn] = null,
            [AmountColumn] = null,
            [DebitColumn] = null,
            [CreditColumn] = null,
            [PayeeColumn] = null,
            [BankTypeColumn] = null,
        };

        for (var column = 0; column < header.Count; column++)
        {
            // The null check makes the first matching column win. With both "Opis" and "Opis
            // transakcji" present, the leftmost is used.
            if (HeaderAliases.TryGetValue(NormalizeMatchText(header[column]), out var field) && map[field] is null)
            {
                map[field] = column;
            }
        }

        return map;
    }

    /// <summary>
    /// Wiersz danych jako transakcja; null dla wierszy bez daty lub bez kwoty (np. podsumowania).
    /// Kwota ujemna albo w kolumnie obciążeń to wydatek, dodatnia albo w kolumnie uznań to przychód.
    /// </summary>
    public static BankImportParsedRow? ParseRow(IReadOnlyList<string?> row, Dictionary<string, int?> columnMap, int rowNo)
    {
        // A row without a parsable date, such as a blank or summary line, is skipped.
        var date = ParseDate(Cell(row, columnMap, DateColumn));
        if (date is null)
        {
            return null;
        }

        decimal? signed = null;
        // A mapped amount column takes precedence, and debit and credit columns are then ignored.
        if (columnMap[AmountColumn] is not null)
        {
            signed = ParseAmount(Cell(row, columnMap, AmountColumn));
        }
        else
        {
            var debit = ParseAmount(Cell(row, columnMap, DebitColumn));
            var credit = ParseAmount(Cell(row, columnMap, CreditColumn));
            // Debit is checked first and its sign is forced, whatever was written. "-12,50" in
            // debits gives -12.50, and "-3" in credits gives +3.
            if (debit is { } d && d != 0m)
            {
                signed = -Math.Abs(d);
            }
            else if (credit is { } c && c != 0m)
            {
                signed = Math.Abs(c);
            }
        }

        // A missing, unparsable or zero amount also skips the row.
        if (signed is null || signed.Value == 0m)
        {
            return null;
        }

        var description = CollapseSpaces(Cell(row, columnMap, DescriptionColumn)) ?? string.Empty;
        var payee = CollapseSpaces(Cell(row, columnMap, PayeeColumn)) ?? string.Empty;
        var bankType = CollapseSpaces(Cell(row, columnMap, BankTypeColumn));
        // The sign picks the type and the stored amount is absolute, so -45.20 becomes Expense
        // 45.20. Blank description and payee become empty strings, while the bank type stays null.
        // Row 7 gets the reference "row-7".
        return new BankImportParsedRow(
            rowNo,
            date.Value,
            signed.Value < 0m ? TransactionTypes.Expense : TransactionTypes.Income,
            Math.Abs(signed.Value),
            payee,
            description,
            bankType,
            $"row-{rowNo}");
    }

    /// <summary>Tekst do porównań: małe litery bez polskich znaków, tylko litery i cyfry rozdzielone spacją.</summary>
    public static string NormalizeMatchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // 'ł' is replaced by hand because it does not decompose under FormD, while letters such as
        // 'ą' split into a base letter plus a mark that the loop drops.
        var decomposed = value.Trim().ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var pendingSpace = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Any run of other characters becomes one space, placed only between letters or
            // digits. For example, " Data  transakcji:" becomes "data transakcji".
            if (char.IsLetterOrDigit(ch))
            {
                if (pendingSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(ch);
                pendingSpace = false;
            }
            else
            {
                pendingSpace = true;
            }
        }

        return builder.ToString();
    }

    private static string? Cell(IReadOnlyList<string?> row, Dictionary<string, int?> columnMap, string field) =>
        columnMap.TryGetValue(field, out var index) && index is { } column && column < row.Count ? row[column] : null;

    private static DateOnly? ParseDate(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Any text that parses as a number is treated as a serial date and never reaches the text
        // formats. "15.01.2024" fails the number parse and goes on to the formats, while
        // "20240115" parses, falls outside the range and gives null.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
        {
            // Liczba seryjna Excela (1900-01-01 = 1); zakres lat 1955–2119.
            return serial is >= 20000 and < 80000 ? DateOnly.FromDateTime(DateTime.FromOADate(serial)) : null;
        }

        // The time part after a space or 'T' is cut off, so "2024-01-15T10:00" is matched as
        // "2024-01-15".
        var token = text.Split(' ', 'T')[0];
        return DateOnly.TryParseExact(token, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Only digits, separators and signs are kept, so currency names and spaces drop out. For
    /// example, "1 234,56 zł" becomes "1234,56". The Unicode minus sign is turned into '-'.
    /// </summary>
    internal static decimal? ParseAmount(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsDigit(ch) || ch is ',' or '.' or '-' or '+')
            {
                builder.Append(ch);
            }
            else if (ch == '\u2212')
            {
                builder.Append('-');
            }
        }

        var text = builder.ToString();
        var lastComma = text.LastIndexOf(',');
        var lastDot = text.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            // Separator dziesiętny to ten, który stoi dalej; drugi oddziela tysiące.
            text = lastComma > lastDot ? text.Replace(".", string.Empty).Replace(',', '.') : text.Replace(",", string.Empty);
        }
        else if (lastComma >= 0)
        {
            // With only a comma, it is taken as the decimal point, so "12,5" becomes 12.5. A lone
            // dot is left as it is, so "1.234" gives 1.234.
            text = text.Replace(',', '.');
        }

        // Text that still fails to parse, for example one with several commas, gives null rather
        // than an exception.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;
    }

    private static string? CollapseSpaces(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Splitting on any whitespace and rejoining collapses tabs and repeated spaces into single
        // spaces. Blank input returns null, so callers choose their own default.
        return string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
