// Zaślepka serwisu obligacjeskarbowe.pl (https://www.obligacjeskarbowe.pl/), z którego BondInterestImportService
// pobiera tabele odsetkowe: GET tabela-odsetkowa/ (katalog emisji i okresów odsetkowych w listach <option>),
// GET tabela-odsetkowa/?table_id=N (strona tabeli z odnośnikiem do PDF) i GET media_files/tabela-N.pdf.
// Dane z pliku data/obligacje.json: emisje z datą początku, długością i liczbą okresów, pierwszym numerem tabeli
// i oprocentowaniem kolejnych okresów (ostatnie obowiązuje dalej). PDF składa PdfPig z osadzoną czcionką
// TrueType (data/DejaVuSerif.ttf, polskie litery): kolumny RRRR-MM, wiersze dni miesiąca, w komórkach narosłe
// odsetki od 1 obligacji (100 zł) na dany dzień, liczone liniowo od początku okresu: 100 × stopa × dni / dni okresu.
// Program: Bonds:BaseUrl = http://127.0.0.1:<port>/
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace NorlaVia.Stubs;

public sealed partial class StubHost
{
    private static readonly CultureInfo PlCulture = CultureInfo.GetCultureInfo("pl-PL");

    private static void MapObligacje(WebApplication app, string dataDirectory)
    {
        var dataFile = Path.Combine(dataDirectory, "obligacje.json");
        var fontFile = Path.Combine(dataDirectory, "DejaVuSerif.ttf");

        // Katalog (bez table_id) albo strona jednej tabeli z odnośnikiem do PDF.
        app.MapGet("/tabela-odsetkowa/", (HttpRequest request) =>
        {
            var periods = LoadBondPeriods(dataFile);
            var tableId = request.Query["table_id"].ToString();
            if (tableId.Length == 0)
            {
                return Results.Content(BondCatalogHtml(periods), "text/html; charset=utf-8");
            }

            var period = periods.FirstOrDefault(p => p.TableId.ToString(CultureInfo.InvariantCulture) == tableId);
            return period is null
                ? Results.NotFound()
                : Results.Content(
                    $"<html><body><h1>Tabela odsetkowa {period.Code}</h1><p>Okres: {Iso(period.Start)} - {Iso(period.End)}</p>"
                    + $"<a class=\"btn\" href=\"/media_files/tabela-{period.TableId}.pdf\">Pobierz tabelę odsetkową (PDF)</a></body></html>",
                    "text/html; charset=utf-8");
        });

        app.MapGet("/media_files/tabela-{tableId:long}.pdf", (long tableId) =>
        {
            var period = LoadBondPeriods(dataFile).FirstOrDefault(p => p.TableId == tableId);
            return period is null
                ? Results.NotFound()
                : Results.File(BondTablePdf(period, File.ReadAllBytes(fontFile)), "application/pdf");
        });
    }

    private sealed record BondPeriod(string Code, long IssueId, string Type, long TableId, DateOnly Start, DateOnly End, decimal Rate);

    private static List<BondPeriod> LoadBondPeriods(string dataFile)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(dataFile));
        var periods = new List<BondPeriod>();
        foreach (var issue in document.RootElement.GetProperty("issues").EnumerateArray())
        {
            var start = DateOnly.ParseExact(issue.GetProperty("start").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var months = issue.GetProperty("periodMonths").GetInt32();
            var rates = issue.GetProperty("rates").EnumerateArray().Select(rate => rate.GetDecimal()).ToList();
            var firstTableId = issue.GetProperty("firstTableId").GetInt64();
            for (var i = 0; i < issue.GetProperty("periods").GetInt32(); i++)
            {
                periods.Add(new BondPeriod(
                    issue.GetProperty("code").GetString()!,
                    issue.GetProperty("issueId").GetInt64(),
                    issue.GetProperty("type").GetString()!,
                    firstTableId + i,
                    start.AddMonths(i * months),
                    start.AddMonths((i + 1) * months),
                    rates[Math.Min(i, rates.Count - 1)]));
            }
        }

        return periods;
    }

    private static string BondCatalogHtml(IReadOnlyList<BondPeriod> periods)
    {
        var html = new StringBuilder("<html><body><form action=\"/tabela-odsetkowa/\">\n<select name=\"issue\">\n");
        foreach (var issue in periods.GroupBy(p => p.IssueId).Select(g => g.First()))
        {
            html.Append(CultureInfo.InvariantCulture, $"<option value=\"{issue.IssueId},{issue.Type}\">{issue.Code}</option>\n");
        }

        html.Append("</select>\n<select name=\"table_id\">\n");
        foreach (var period in periods)
        {
            html.Append(CultureInfo.InvariantCulture,
                $"<option value=\"{period.TableId},{period.IssueId}\">{Iso(period.Start)} {WebUtility.HtmlEncode("->")} {Iso(period.End)}</option>\n");
        }

        return html.Append("</select>\n</form></body></html>").ToString();
    }

    /// <summary>Tabela okresu: nagłówki miesięcy nad wierszami dni, każda wartość osobnym napisem w stałej kolumnie.</summary>
    private static byte[] BondTablePdf(BondPeriod period, byte[] font)
    {
        var builder = new PdfDocumentBuilder();
        var added = builder.AddTrueTypeFont(font);
        var page = builder.AddPage(PageSize.A4, isPortrait: false);
        page.AddText($"Tabela odsetkowa obligacji {period.Code}", 12, new PdfPoint(30, 565), added);
        page.AddText($"Okres odsetkowy: {Iso(period.Start)} – {Iso(period.End)}", 9, new PdfPoint(30, 548), added);
        page.AddText($"Oprocentowanie w bieżącym okresie: {period.Rate.ToString("0.00", PlCulture)}%", 9, new PdfPoint(30, 534), added);
        page.AddText("Dzień", 8, new PdfPoint(30, 510), added);

        var days = period.End.DayNumber - period.Start.DayNumber;
        var month = new DateOnly(period.Start.Year, period.Start.Month, 1);
        for (var column = 0; month < period.End && column < 12; column++, month = month.AddMonths(1))
        {
            var x = 80 + column * 62;
            page.AddText(month.ToString("yyyy-MM", CultureInfo.InvariantCulture), 8, new PdfPoint(x, 510), added);
            for (var day = 1; day <= DateTime.DaysInMonth(month.Year, month.Month); day++)
            {
                var date = new DateOnly(month.Year, month.Month, day);
                if (date < period.Start || date >= period.End)
                {
                    continue;
                }

                var accrued = Math.Round(100m * period.Rate / 100m * (date.DayNumber - period.Start.DayNumber) / days, 2, MidpointRounding.AwayFromZero);
                page.AddText(accrued.ToString("0.00", PlCulture), 8, new PdfPoint(x, 510 - 14 * day), added);
            }
        }

        for (var day = 1; day <= 31; day++)
        {
            page.AddText(day.ToString(CultureInfo.InvariantCulture), 8, new PdfPoint(40, 510 - 14 * day), added);
        }

        return builder.Build();
    }

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
