using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Parser tabeli odsetkowej obligacji skarbowych (Ministerstwo Finansów): "Załącznik do regulaminu
/// obejmowania, nabywania, przechowywania i wykupu obligacji". Wyciąga siatkę narosłych odsetek
/// per dzień za miesiąc (pozycja wiersza = dzień miesiąca, kolumna = miesiąc) oraz oprocentowanie
/// bieżącego okresu. Nie używamy gotowego wzoru na narosłe — wartości biorą się wprost z tabeli.
/// </summary>
internal static partial class BondInterestPdfParser
{
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    // Wartość narosłych: cyfry, przecinek, dokładnie 2 miejsca po przecinku.
    [GeneratedRegex(@"^(?<v>\d+,\d{2})$", RegexOptions.CultureInvariant)]
    private static partial Regex AccruedRegex();

    [GeneratedRegex(@"^(?<d>\d{1,2})$", RegexOptions.CultureInvariant)]
    private static partial Regex DayRegex();

    [GeneratedRegex(@"^(?<y>\d{4})-(?<m>\d{2})$", RegexOptions.CultureInvariant)]
    private static partial Regex YearMonthRegex();

    [GeneratedRegex(@"(?<code>[A-Z]{3}\d{4})", RegexOptions.CultureInvariant)]
    private static partial Regex BondCodeRegex();

    [GeneratedRegex(@"Oprocentowanie\s+w\s+bieżącym\s+okresie:\s*(?<rate>[\d]+(?:[.,]\d+)?)\s*%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RateRegex();

    public static BondInterestTableData Parse(byte[] pdfBytes)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);

        using var doc = PdfDocument.Open(pdfBytes);
        var page = doc.GetPages().FirstOrDefault()
            ?? throw new InvalidOperationException("PDF tabeli odsetkowej jest pusty.");

        string? bondCode = null;
        decimal? rate = null;

        var pageText = page.Text ?? string.Empty;
        var rateMatch = RateRegex().Match(pageText);
        if (rateMatch.Success)
        {
            rate = ParseDecimal(rateMatch.Groups["rate"].Value);
        }

        var codeMatch = BondCodeRegex().Match(pageText);
        if (codeMatch.Success)
        {
            bondCode = codeMatch.Groups["code"].Value;
        }

        var words = page.GetWords()
            .Select(w => new WordBox(w.Text.Trim(), w.BoundingBox.Left, w.BoundingBox.Bottom, w.BoundingBox.Top))
            .Where(w => w.Text.Length > 0)
            .ToList();

        // Gdy kodu serii nie ma w tekście strony, szukamy go w pojedynczych słowach.
        if (bondCode == null)
        {
            foreach (var w in words)
            {
                var m = BondCodeRegex().Match(w.Text);
                if (m.Success) { bondCode = m.Groups["code"].Value; break; }
            }
        }

        // Nagłówki miesięczne (RRRR-MM) — kolumny tabeli, posortowane wg osi X.
        var months = words
            .Select(w =>
            {
                var m = YearMonthRegex().Match(w.Text);
                return m.Success
                    ? new MonthHeader(int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture), w.Left, w.Bottom)
                    : null;
            })
            .Where(x => x != null)
            .Cast<MonthHeader>()
            .OrderBy(m => m.Left)
            .ToList();

        if (months.Count == 0)
        {
            // With no month headers there is no grid, but the code and rate found so far are still
            // returned.
            return new BondInterestTableData(bondCode, rate, new Dictionary<DateOnly, decimal>());
        }

        var monthHeaderY = months.Average(m => m.Bottom);
        var accrued = new Dictionary<DateOnly, decimal>();

        // Grupujemy słowa wg wiersza (Bottom zaokrąglone do pełnego punktu), tylko poniżej linii
        // nagłówków miesięcy (5 pt marginesu). Wartości bierzemy tylko z wierszy, które mają
        // numer dnia w lewej kolumnie.
        var rows = words
            .Where(w => w.Bottom < monthHeaderY - 5)
            .GroupBy(w => Math.Round(w.Bottom, 0))
            .OrderByDescending(g => g.Key);

        foreach (var row in rows)
        {
            var cells = row.OrderBy(w => w.Left).ToList();
            // The day number must lie over 10 pt left of the leftmost header. This keeps numeric
            // cells inside the grid from being read as days.
            var dayCell = cells.FirstOrDefault(w => DayRegex().IsMatch(w.Text) && w.Left < months[0].Left - 10);
            if (dayCell == null || !int.TryParse(dayCell.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var day) || day is < 1 or > 31)
            {
                continue;
            }

            foreach (var cell in cells)
            {
                if (!AccruedRegex().IsMatch(cell.Text))
                {
                    continue;
                }

                var month = FindClosestMonth(months, cell.Left);
                // Skips days the month lacks, e.g. day 31 under an April column, because DateOnly
                // would throw.
                if (month == null || day > DateTime.DaysInMonth(month.Year, month.Month))
                {
                    continue;
                }

                var date = new DateOnly(month.Year, month.Month, day);
                var value = ParseDecimal(cell.Text);
                if (value.HasValue)
                {
                    // If a date appears twice, the later cell overwrites the earlier one.
                    accrued[date] = value.Value;
                }
            }
        }

        return new BondInterestTableData(bondCode, rate, accrued);
    }

    /// <summary>
    /// Narosłe odsetki na <paramref name="asOf"/>: najpierw data cofnięta o dzień miesiąca zakupu
    /// (z przeszukaniem do 7 dni wstecz), potem dokładnie <paramref name="asOf"/>, a na końcu
    /// najpóźniejsza dostępna wartość &lt;= <paramref name="asOf"/>.
    /// </summary>
    public static decimal? LookupAccrued(BondInterestTableData table, DateOnly asOf, DateOnly purchaseDate)
    {
        if (table.AccruedByDate.Count == 0)
        {
            return null;
        }

        // Shifts asOf back by the purchase day-of-month minus one. Example: purchase on the 15th
        // and asOf 2024-03-20 give 2024-03-06.
        var purchasedDay = Math.Max(0, purchaseDate.Day - 1);
        var alignedFallback = asOf.AddDays(-purchasedDay);

        // Eight candidates: the aligned date and up to 7 days before it, e.g. 2024-03-06 back to
        // 2024-02-28. The nearest one wins.
        for (var offset = 0; offset < 8; offset++)
        {
            var candidate = alignedFallback.AddDays(-offset);
            if (table.AccruedByDate.TryGetValue(candidate, out var value))
            {
                return value;
            }
        }

        if (table.AccruedByDate.TryGetValue(asOf, out var direct))
        {
            return direct;
        }

        // Last resort: the latest date not after asOf. Returns null when every date in the table
        // is later than asOf.
        return table.AccruedByDate
            .Where(kv => kv.Key <= asOf)
            .OrderByDescending(kv => kv.Key)
            .Select(kv => (decimal?)kv.Value)
            .FirstOrDefault();
    }

    private static MonthHeader? FindClosestMonth(IReadOnlyList<MonthHeader> months, double left)
    {
        MonthHeader? best = null;
        var bestDistance = double.MaxValue;
        foreach (var m in months)
        {
            var distance = Math.Abs(m.Left - left);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = m;
            }
        }

        // A value more than 35 pt from every month header is dropped, not assigned to the nearest
        // column.
        return (best != null && bestDistance <= 35) ? best : null;
    }

    private static decimal? ParseDecimal(string raw)
    {
        if (decimal.TryParse(raw, NumberStyles.Number, Pl, out var result))
        {
            return result;
        }

        // Fallback for text that pl-PL rejects, e.g. a rate written with a dot.
        if (decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        return null;
    }

    private sealed record WordBox(string Text, double Left, double Bottom, double Top);

    private sealed record MonthHeader(int Year, int Month, double Left, double Bottom);
}
