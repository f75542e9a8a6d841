/*
 * Reads an XLSX workbook by opening it as a ZIP archive and parsing its XML parts. ReadRows first
 * loads the shared-string table, then resolves the requested sheet's part path through
 * workbook.xml and its relationships file, and finally walks the sheet's row and cell elements.
 * Each cell is placed by the column letters of its reference, so skipped columns become nulls and
 * a row is only as wide as its rightmost referenced cell. Every XML part goes through LoadXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// Minimal, dependency-free XLSX reader (ZIP + OOXML). Reads one sheet (the first by
/// default) as rows of raw cell text.
/// </summary>
internal static class SimpleXlsxReader
{
    private static readonly XNamespace SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace OfficeRelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>Returns all rows of the given sheet; non-string cells are returned as
    /// their raw stored text.</summary>
    public static IReadOnlyList<IReadOnlyList<string?>> ReadRows(string filePath, int sheetIndex = 0)
    {
        // Sharing ReadWrite and Delete lets the file be read while another process still holds it
        // open.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);

        // A workbook without a sharedStrings part yields an empty table, so shared-string cells
        // fall back to their raw index text.
        var shared = ReadSharedStrings(archive);
        var sheetPath = ResolveSheetPath(archive, sheetIndex);
        // The relationship target may name an entry that is not in the archive, which throws here.
        var entry = FindEntry(archive, sheetPath) ?? throw new InvalidOperationException("Nie znaleziono arkusza w pliku XLSX.");
        using var stream = entry.Open();
        var doc = LoadXml(stream);

        var rows = new List<IReadOnlyList<string?>>();
        // A sheet without sheetData produces an empty list rather than an exception.
        foreach (var rowEl in doc.Root?.Element(SpreadsheetNs + "sheetData")?.Elements(SpreadsheetNs + "row") ?? Enumerable.Empty<XElement>())
        {
            var cells = new Dictionary<int, string?>();
            var maxIndex = -1;
            foreach (var cell in rowEl.Elements(SpreadsheetNs + "c"))
            {
                var reference = (string?)cell.Attribute("r");
                // A cell without an r reference is skipped because its column cannot be placed.
                if (string.IsNullOrWhiteSpace(reference))
                {
                    continue;
                }

                var columnIndex = ColumnIndexFromReference(reference);
                maxIndex = Math.Max(maxIndex, columnIndex);
                cells[columnIndex] = ReadCellValue(cell, shared);
            }

            // Each row element adds one entry, so a row with no placed cells still appears as an
            // empty array.
            if (maxIndex < 0)
            {
                rows.Add(Array.Empty<string?>());
                continue;
            }

            // For example, cells A1 and C1 give maxIndex 2 and values [a, null, c].
            var values = new string?[maxIndex + 1];
            for (var i = 0; i <= maxIndex; i++)
            {
                values[i] = cells.TryGetValue(i, out var value) ? value : null;
            }

            rows.Add(values);
        }

        return rows;
    }

    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = FindEntry(archive, "xl/sharedStrings.xml");
        if (entry is null)
        {
            return [];
        }

        using var stream = entry.Open();
        var doc = LoadXml(stream);
        var result = new List<string>();
        foreach (var si in doc.Root?.Elements(SpreadsheetNs + "si") ?? Enumerable.Empty<XElement>())
        {
            // A rich-text entry is split into several t runs, which are joined into one string.
            var text = string.Concat(si.Descendants(SpreadsheetNs + "t").Select(node => node.Value));
            result.Add(text);
        }

        return result;
    }

    private static string ResolveSheetPath(ZipArchive archive, int sheetIndex)
    {
        var workbookEntry = FindEntry(archive, "xl/workbook.xml")
                            ?? throw new InvalidOperationException("Brak workbook.xml w pliku XLSX.");
        using var workbookStream = workbookEntry.Open();
        var workbookDoc = LoadXml(workbookStream);
        var sheets = workbookDoc.Root?.Element(SpreadsheetNs + "sheets")?.Elements(SpreadsheetNs + "sheet").ToList() ?? [];
        if (sheetIndex < 0 || sheetIndex >= sheets.Count)
        {
            throw new InvalidOperationException("Nie znaleziono wskazanego arkusza.");
        }

        // The sheet's r:id links it to a Relationship whose Target names the worksheet part.
        var relId = (string?)sheets[sheetIndex].Attribute(OfficeRelNs + "id")
                    ?? throw new InvalidOperationException("Arkusz nie ma relacji.");

        var relsEntry = FindEntry(archive, "xl/_rels/workbook.xml.rels")
                        ?? throw new InvalidOperationException("Brak workbook.xml.rels.");
        using var relsStream = relsEntry.Open();
        var relsDoc = LoadXml(relsStream);
        var target = relsDoc.Root?.Elements(PackageRelNs + "Relationship")
            .FirstOrDefault(rel => (string?)rel.Attribute("Id") == relId)?.Attribute("Target")?.Value
                     ?? throw new InvalidOperationException("Nie udało się rozwiązać ścieżki arkusza.");

        // A target starting with '/' is rooted at the package, e.g. "/xl/worksheets/sheet1.xml"
        // becomes "xl/worksheets/sheet1.xml". Otherwise it is treated as relative to xl/, so
        // "worksheets/sheet1.xml" gets that prefix.
        var normalized = target.Replace('\\', '/');
        if (normalized.StartsWith('/'))
        {
            return normalized.TrimStart('/');
        }

        return normalized.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? normalized : "xl/" + normalized.TrimStart('/');
    }

    /// <summary>Loads an entry stream as XML with DTD processing prohibited and no
    /// XmlResolver, so external entities / DTDs cannot be fetched.</summary>
    private static XDocument LoadXml(Stream stream)
    {
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using var reader = XmlReader.Create(stream, readerSettings);
        return XDocument.Load(reader);
    }

    private static string? ReadCellValue(XElement cell, List<string> shared)
    {
        var type = (string?)cell.Attribute("t");
        // Inline strings keep their text under is/t, not in v.
        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
        {
            return string.Concat(cell.Descendants(SpreadsheetNs + "t").Select(node => node.Value));
        }

        var raw = cell.Element(SpreadsheetNs + "v")?.Value;
        if (raw is null)
        {
            return null;
        }

        // An unparsable or out-of-range shared index falls through and returns the index digits as
        // text.
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx) && idx >= 0 && idx < shared.Count)
        {
            return shared[idx];
        }

        // Numbers, booleans and dates come back as stored text, without any formatting applied.
        return raw;
    }

    private static int ColumnIndexFromReference(string reference)
    {
        var columnIndex = 0;
        foreach (var ch in reference)
        {
            // Scanning stops at the first character outside A–Z, normally the row digits, so
            // lowercase letters also end the column part.
            if (ch is < 'A' or > 'Z')
            {
                break;
            }

            // The letters are read in base 26 with no zero digit: "AB" gives 1*26+2 = 28, which
            // becomes 27 after the zero-based adjustment below.
            columnIndex = (columnIndex * 26) + (ch - 'A' + 1);
        }

        // A reference with no leading letters would give -1 here; it is clamped to column 0.
        return Math.Max(0, columnIndex - 1);
    }

    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string path)
    {
        // Separators are normalized on both sides and the comparison ignores case, so entry names
        // stored with backslashes or different casing still match.
        path = path.Replace('\\', '/');
        return archive.Entries.FirstOrDefault(entry => string.Equals(
            entry.FullName.Replace('\\', '/'), path, StringComparison.OrdinalIgnoreCase));
    }
}
