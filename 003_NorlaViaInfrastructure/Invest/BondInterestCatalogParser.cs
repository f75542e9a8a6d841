/*
 * Parses HTML pages into a catalog of bond issues and interest periods, picks the period that
 * applies on a date, and pulls a PDF link out of a table page. ParseIndex runs two regexes over
 * option elements: issues are keyed by code, and periods keep their tableId, issueId and date
 * range. FindPeriod works only on a catalog that ParseIndex has already built. ExtractPdfHref
 * takes the HTML of a separate table page.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>Wiersz z listy emisji na polluxinvest (<c>obligacje.html</c>).</summary>
internal sealed record BondIssueRef(string BondCode, long IssueId, string Type);

/// <summary>Okres odsetkowy — <c>tableId</c> oznacza plik w <c>/media_files/{tableId}</c>.</summary>
internal sealed record BondPeriodRef(
    long TableId,
    long IssueId,
    DateOnly Start,
    DateOnly End);

internal sealed record BondInterestCatalog(
    IReadOnlyList<BondIssueRef> Issues,
    IReadOnlyList<BondPeriodRef> Periods);

/// <summary>
/// Parsowanie HTML z Polluxu: lista emisji (<c>obligacje.html</c>) i tabela odsetek obligacji
/// indeksowanej (np. <c>rvc2430.html</c>). Wartości <c>option value="issueId,typ"</c> —
/// okresy <c>value="tableId,issueId"</c>.
/// </summary>
internal static partial class BondInterestCatalogParser
{
    /// <summary>
    /// Matches an option whose value is digits, a comma and letters, and whose text is three
    /// letters followed by four digits. For example, value="123,abc"&gt;XYZ1234&lt; gives issueId
    /// 123, type abc and code XYZ1234.
    /// </summary>
    [GeneratedRegex("""
        <option[^>]*value\s*=\s*"(?<issueId>\d+),(?<type>[a-z]+)"[^>]*(?:data-id\s*=\s*"[^"]*")?[^>]*>\s*(?<code>[A-Z]{3}\d{4})\s*<
        """, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex IssueOptionRegex();

    /// <summary>
    /// The arrow between the two yyyy-MM-dd dates may be HTML-escaped (-&amp;gt;), plain ASCII
    /// (-&gt;) or the Unicode arrow.
    /// </summary>
    [GeneratedRegex("""
        <option[^>]*value\s*=\s*"(?<tableId>\d+),(?<issueId>\d+)"[^>]*(?:data-id\s*=\s*"[^"]*")?[^>]*>\s*(?<start>\d{4}-\d{2}-\d{2})\s*(?:-&gt;|->|→)\s*(?<end>\d{4}-\d{2}-\d{2})\s*<
        """, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex PeriodOptionRegex();

    /// <summary>
    /// Looks ahead lazily, up to 200 characters, for the download label after the link, so that
    /// PDFs without that label are passed over.
    /// </summary>
    [GeneratedRegex("""
        href\s*=\s*"(?<href>/media_files/[^"]+\.pdf)"[^>]*>[\s\S]{0,200}?Pobierz\s+tabel
        """, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex PdfHrefRegex();

    /// <summary>
    /// Fallback pattern that takes the first /media_files PDF href, whatever text follows it.
    /// </summary>
    [GeneratedRegex("""href\s*=\s*"(?<href>/media_files/[^"]+\.pdf)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnyPdfHrefRegex();

    /// <summary>Katalog emisji i okresów z głównej strony Polluxu.</summary>
    public static BondInterestCatalog ParseIndex(string html)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(html);

        // Keys are case-insensitive, so a later option with the same code overwrites an earlier
        // one.
        var issues = new Dictionary<string, BondIssueRef>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in IssueOptionRegex().Matches(html))
        {
            var code = m.Groups["code"].Value.Trim().ToUpperInvariant();
            // NumberStyles.None accepts digits only, and a value that overflows long is skipped.
            if (!long.TryParse(m.Groups["issueId"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var issueId))
                continue;
            var type = m.Groups["type"].Value.Trim().ToLowerInvariant();
            issues[code] = new BondIssueRef(code, issueId, type);
        }

        // Periods keep their document order and are not deduplicated.
        var periods = new List<BondPeriodRef>();
        foreach (Match m in PeriodOptionRegex().Matches(html))
        {
            if (!long.TryParse(m.Groups["tableId"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var tableId))
                continue;
            if (!long.TryParse(m.Groups["issueId"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var issueId))
                continue;
            // Impossible dates such as month 13 fail to parse, and the whole option is skipped.
            if (!DateOnly.TryParse(m.Groups["start"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                continue;
            if (!DateOnly.TryParse(m.Groups["end"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
                continue;
            periods.Add(new BondPeriodRef(tableId, issueId, start, end));
        }

        return new BondInterestCatalog(
            issues.Values.OrderBy(x => x.BondCode).ToList(),
            periods);
    }


    /// <summary>Okres bieżący lub — gdy żaden rozpoczęty okres nie obejmuje <paramref name="asOf"/> — ostatni rozpoczęty.</summary>
    public static BondPeriodRef? FindPeriod(BondInterestCatalog catalog, long issueId, DateOnly asOf)
    {
        // Periods that start after asOf are never returned.
        var forIssue = catalog.Periods.Where(p => p.IssueId == issueId && p.Start <= asOf).ToList();
        if (forIssue.Count == 0)
            return null;

        // End is exclusive here, so on a boundary the next period wins. With 2024-01-01→2024-07-01
        // and 2024-07-01→2025-01-01, an asOf of 2024-07-01 picks the second period.
        var containing = forIssue
            .Where(p => asOf < p.End)
            .OrderByDescending(p => p.Start)
            .ThenBy(p => p.End)
            .FirstOrDefault();
        if (containing is not null)
            return containing;

        // Reached only when asOf falls on the last day of the latest period and no later period
        // has started, so End is treated as inclusive.
        var endInclusive = forIssue
            .Where(p => asOf <= p.End)
            .OrderByDescending(p => p.Start)
            .ThenBy(p => p.End)
            .FirstOrDefault();
        if (endInclusive is not null)
            return endInclusive;

        // All started periods have already ended, so the one that started most recently is
        // returned.
        return forIssue.OrderByDescending(p => p.Start).FirstOrDefault();
    }

    /// <summary>Ścieżka PDF z HTML strony <c>/rvc2430.html</c> (lub podobnej) — bez scrapera DOM.</summary>
    public static string? ExtractPdfHref(string tablePageHtml)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tablePageHtml);

        var m = PdfHrefRegex().Match(tablePageHtml);
        if (!m.Success)
            m = AnyPdfHrefRegex().Match(tablePageHtml);
        if (!m.Success)
            return null;
        // Decodes entities such as &amp; in the href, so the path can be used as a URL.
        return WebUtility.HtmlDecode(m.Groups["href"].Value);
    }

}
