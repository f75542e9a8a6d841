/*
 * Shared setup for the investment tests. It provides app settings that switch off scheduled
 * pricing and point the price and bond sources at the stub host, shortcuts that save portfolios,
 * instruments and trades through IInvestService with fixed defaults, a builder for a BOŚ
 * order-history workbook, and the current date in Poland.
 */
using ClosedXML.Excel;
using NorlaVia.Application.Invest;
using NorlaVia.Stubs;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Invest;

/// <summary>Wspólne przygotowanie danych testów inwestycji: ustawienia zaślepek, portfele, plik BOŚ.</summary>
internal static class InvestTestData
{
    /// <summary>
    /// Zero delays keep retries and throttling from slowing tests. Without a stub host both base
    /// URLs are null, so no real endpoint is configured.
    /// </summary>
    public static Dictionary<string, string?> Settings(StubHost? stubs = null) => new()
    {
        ["Prices:Enabled"] = "false",
        ["Prices:ApiKey"] = "klucz-testowy",
        ["Prices:RequestDelayMs"] = "0",
        ["Prices:RetryDelayMs"] = "0",
        ["Stooq:BaseUrl"] = stubs?.HttpBaseAddress.ToString(),
        ["Bonds:BaseUrl"] = stubs?.HttpBaseAddress.ToString(),
    };

    public static Task<InvestPortfolioDetail> PortfolioAsync(this IInvestService invest, string name, string type, decimal? initial = null) =>
        invest.SavePortfolioAsync(new InvestPortfolioDraft(null, name, type, "PLN", "", "", initial, initial is null ? null : new DateOnly(2025, 1, 1)));

    public static Task<InvestInstrumentListItem> InstrumentAsync(this IInvestService invest, string symbol, string? stooqTicker = null) =>
        invest.SaveInstrumentAsync(new InvestInstrumentDraft(null, symbol, symbol + " SA", "GPW", "PLN", stooqTicker!, true));

    public static Task<InvestTransactionListItem> TradeAsync(
        this IInvestService invest, int portfolioId, int instrumentId, string side, string date, long qty, decimal price, decimal fee = 0m) =>
        invest.SaveTransactionAsync(new InvestTransactionDraft(null, portfolioId, instrumentId, side, DateOnly.Parse(date), null, qty, price, fee, "PLN", null));

    /// <summary>Eksport BOŚ „Historia dyspozycji”: nagłówek i wiersze w kolejności kolumn eksportu.</summary>
    public static string BosXlsx(string directory, params object?[][] rows)
    {
        // The workbook is written into the given directory under a fixed name, and its path is
        // returned for the importer under test.
        var path = Path.Combine(directory, "HistoriaDyspozycji.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Historia");
        // The header is written to row 1 in export column order. Data rows start at row 2, and
        // each cell lands in the column of its array index.
        string[] header = ["DATA DYSPOZYCJI", "RODZAJ DYSPOZYCJI*", "KOD OBLIGACJI*", "NR ZAPISU", "SERIA", "LICZBA OBLIGACJI", "KWOTA OPERACJI*", "STATUS*", "UWAGI"];
        for (var c = 0; c < header.Length; c++)
        {
            sheet.Cell(1, c + 1).Value = header[c];
        }

        for (var r = 0; r < rows.Length; r++)
        {
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Dates, decimals and ints are stored as typed cells so the importer sees real
                // numbers and dates. Anything else becomes text, and null becomes an empty cell.
                sheet.Cell(r + 2, c + 1).Value = rows[r][c] switch
                {
                    DateTime date => date,
                    decimal number => number,
                    int number => number,
                    var other => other?.ToString() ?? string.Empty,
                };
            }
        }

        workbook.SaveAs(path);
        return path;
    }

    /// <summary>Dzisiejsza data w Polsce (tak liczy ją moduł obligacji).</summary>
    public static DateOnly TodayPoland() =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Warsaw"));
}
