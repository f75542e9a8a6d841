/*
 * Parses pasted meter readings, one "label value" per line, into a preview. Each label must name a
 * METER cost type on a contract whose cost applies in the given period. Each value goes through a
 * number reader that guesses its format. Problems on a line become ERROR issues with 1-based line
 * numbers, while the detected decimal separator, grouping and decimal places are gathered across
 * all lines. The meter list is loaded once and matched in memory.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Rentals;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService
{
    /// <summary>
    /// Any of these characters ends the label, so a label cannot contain a tab, comma, semicolon,
    /// pipe or space. A run of them before the value is skipped.
    /// </summary>
    private static readonly char[] PasteFieldSeparators = ['\t', ',', ';', '|', ' '];

    /// <summary>
    /// Rozbiór wklejonych odczytów liczników (wiersz: „etykieta wartość”). Etykieta musi być nazwą rodzaju kosztu
    /// licznikowego (METER) umowy obowiązującego w okresie; <paramref name="contractFilter"/> zawęża do jednej umowy.
    /// </summary>
    private async Task<CsvPasteParsePreview> ComputeParsePreviewAsync(
        BranotoDbContext context,
        string text,
        DateTime? periodFrom,
        DateTime? periodTo,
        long? contractFilter,
        CancellationToken cancellationToken)
    {
        EnsureSession();
        DateOnly? from = periodFrom is { } start ? DateOnly.FromDateTime(start) : null;
        DateOnly? to = periodTo is { } end ? DateOnly.FromDateTime(end) : null;
        // A contract cost counts when its period overlaps the requested one: it starts no later
        // than periodTo and ends no earlier than periodFrom or never ends. A missing bound leaves
        // that side open.
        var meters = await context.RentalContractCosts
            .AsNoTracking()
            .Join(context.RentalCostTypes.AsNoTracking(), c => c.CostTypeId, ct => ct.Id, (c, ct) => new { c.ContractId, c.CostTypeId, c.Method, c.AppliesFrom, c.AppliesTo, ct.Name })
            .Where(x => x.Method == RentalCostKinds.Meter
                && (contractFilter == null || x.ContractId == contractFilter)
                && (to == null || x.AppliesFrom <= to)
                && (from == null || x.AppliesTo == null || x.AppliesTo >= from))
            .ToListAsync(cancellationToken);

        List<CsvPasteReading> readings = [];
        List<CsvPasteIssue> errors = [];
        HashSet<string> decimalSeparators = [];
        string? groupSeparator = null;
        string? spaceGroupSeparator = null;
        int? decimals = null;
        // Splitting on '\n' and trimming each line also handles CRLF text. Blank lines are skipped
        // but still count toward line numbers.
        var lines = (text ?? string.Empty).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var lineNo = index + 1;
            var labelEnd = line.IndexOfAny(PasteFieldSeparators);
            if (labelEnd < 0)
            {
                errors.Add(new CsvPasteIssue(lineNo, "ERROR", "Brak wartości odczytu."));
                continue;
            }

            var label = line[..labelEnd];
            // Example: "Woda; 123,45" gives the label "Woda" and the value text "123,45".
            var valueText = line[labelEnd..].TrimStart(PasteFieldSeparators).Trim();
            if (!TryParsePastedNumber(valueText, out var value, out var format))
            {
                errors.Add(new CsvPasteIssue(lineNo, "ERROR", $"Nieprawidłowa wartość odczytu „{valueText}”."));
                continue;
            }

            // Only values with a decimal part add a separator and update the largest count of
            // decimal places. Integers such as "1500" leave both unchanged.
            if (format.DecimalSeparator is { } separator)
            {
                decimalSeparators.Add(separator);
                decimals = Math.Max(decimals ?? 0, format.Decimals);
            }

            // The first value that shows a group separator, or space grouping, fixes what the
            // preview reports for it.
            groupSeparator ??= format.GroupSeparator;
            spaceGroupSeparator ??= format.SpaceGrouped ? " " : null;

            // Distinct pairs are needed because one contract may hold several cost rows of the
            // same type for different periods within the range.
            var matches = meters.Where(x => string.Equals(x.Name, label, StringComparison.CurrentCultureIgnoreCase))
                .Select(x => (x.ContractId, x.CostTypeId))
                .Distinct()
                .ToList();
            if (matches.Count == 0)
            {
                errors.Add(new CsvPasteIssue(lineNo, "ERROR", $"Nieznany licznik „{label}” w umowach okresu."));
            }
            else if (matches.Count > 1)
            {
                errors.Add(new CsvPasteIssue(lineNo, "ERROR", $"Licznik „{label}” występuje w kilku umowach — wybierz umowę."));
            }
            else if (readings.Any(reading => reading.ContractId == matches[0].ContractId && reading.CostTypeId == matches[0].CostTypeId))
            {
                // A second reading for the same contract and cost type is rejected, and the first
                // one stays.
                errors.Add(new CsvPasteIssue(lineNo, "ERROR", $"Powtórzony odczyt licznika „{label}”."));
            }
            else
            {
                readings.Add(new CsvPasteReading(lineNo, label, matches[0].ContractId, matches[0].CostTypeId, value));
            }
        }

        if (decimalSeparators.Count > 1)
        {
            errors.Add(new CsvPasteIssue(0, "ERROR", "Wartości mają różne separatory dziesiętne („,” i „.”)."));
        }

        return new CsvPasteParsePreview(
            decimalSeparators.Count == 1 ? decimalSeparators.First() : "Auto",
            groupSeparator,
            spaceGroupSeparator,
            decimals,
            readings,
            errors);
    }

    /// <summary>
    /// Liczba z wklejki: spacje dzielą tysiące; przy „,” i „.” razem ostatni znak jest dziesiętny; pojedynczy
    /// znak jest dziesiętny, powtórzony — separatorem tysięcy.
    /// </summary>
    private static bool TryParsePastedNumber(string text, out decimal value, out (string? DecimalSeparator, string? GroupSeparator, bool SpaceGrouped, int Decimals) format)
    {
        value = 0m;
        format = default;
        var compact = text.Replace("\u00A0", " ", StringComparison.Ordinal);
        // Non-breaking spaces count as spaces. Any space marks the value as space-grouped and is
        // then removed, so "1 234,5" becomes "1234,5".
        var spaceGrouped = compact.Contains(' ', StringComparison.Ordinal);
        compact = compact.Replace(" ", string.Empty, StringComparison.Ordinal);
        // After leading minus signs, only ASCII digits, ',' and '.' are allowed.
        if (compact.Length == 0 || !compact.TrimStart('-').All(character => char.IsAsciiDigit(character) || character is ',' or '.'))
        {
            return false;
        }

        var lastComma = compact.LastIndexOf(',');
        var lastDot = compact.LastIndexOf('.');
        char? decimalSeparator = null;
        char? groupSeparator = null;
        // Example: in "1.234,56" the last comma comes after the last dot, so ',' is decimal and
        // '.' is grouping, giving 1234.56 with two decimals.
        if (lastComma >= 0 && lastDot >= 0)
        {
            decimalSeparator = lastComma > lastDot ? ',' : '.';
            groupSeparator = lastComma > lastDot ? '.' : ',';
        }
        else if (lastComma >= 0 || lastDot >= 0)
        {
            var mark = lastComma >= 0 ? ',' : '.';
            // A repeated single mark is grouping, so "1,234,567" reads as 1234567. A mark that
            // appears once is decimal, so "1,234" reads as 1.234.
            if (compact.Count(character => character == mark) > 1)
            {
                groupSeparator = mark;
            }
            else
            {
                decimalSeparator = mark;
            }
        }

        var normalized = groupSeparator is { } group ? compact.Replace(group.ToString(), string.Empty, StringComparison.Ordinal) : compact;
        if (decimalSeparator is { } dec)
        {
            // After grouping is removed, a decimal mark may still repeat. For example, "1,2.3,4"
            // leaves "1,23,4" and fails.
            if (normalized.Count(character => character == dec) > 1)
            {
                return false;
            }

            normalized = normalized.Replace(dec, '.');
        }

        if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        var point = normalized.IndexOf('.');
        // Decimals counts the digits after the point in the normalized text, so "12.50" gives 2.
        format = (decimalSeparator?.ToString(), groupSeparator?.ToString(), spaceGrouped, point < 0 ? 0 : normalized.Length - point - 1);
        return true;
    }

    /// <summary>Niepuste wiersze tekstu bez powtórzeń, w kolejności pierwszego wystąpienia.</summary>
    private static string DistinctNonEmptyLines(string text) =>
        string.Join("\n", text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Distinct(StringComparer.Ordinal));
}
