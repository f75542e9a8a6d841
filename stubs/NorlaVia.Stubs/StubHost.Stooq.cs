// Zaślepka Stooq (https://stooq.pl/), źródła dziennych notowań PriceImportService: pobranie CSV
// GET q/d/l/?s={ticker}&d1=RRRRMMDD&d2=RRRRMMDD&i=d&apikey=... z nagłówkiem jak na stooq.pl
// (Data,Otwarcie,Najwyzszy,Najnizszy,Zamkniecie,Wolumen). Dane z pliku data/stooq-quotes.csv: notowania
// wybranych dni; notowanie dnia sesyjnego (pon.–pt.) z zakresu to ostatnie notowanie z datą nie późniejszą.
// Bez apikey odpowiedź tekstowa zamiast CSV, dla nieznanego tickera "Brak danych".
// Program: Stooq:BaseUrl = http://127.0.0.1:<port>/ oraz Prices:ApiKey.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace NorlaVia.Stubs;

public sealed partial class StubHost
{
    private static void MapStooq(WebApplication app, string dataDirectory)
    {
        var dataFile = Path.Combine(dataDirectory, "stooq-quotes.csv");

        app.MapGet("/q/d/l/", (HttpRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Query["apikey"]))
            {
                return Results.Text("Brak klucza API: dodaj parametr apikey.", "text/plain; charset=utf-8");
            }

            var ticker = request.Query["s"].ToString().Trim().ToLowerInvariant();
            if (!TryParseStooqDate(request.Query["d1"], out var from) || !TryParseStooqDate(request.Query["d2"], out var to)
                || request.Query["i"] != "d")
            {
                return Results.Text("Błędne parametry zapytania.", "text/plain; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
            }

            // Notowania tickera z pliku danych: data → kolumny Otwarcie..Wolumen (tekst jak w pliku).
            var quotes = new SortedDictionary<DateOnly, string>();
            foreach (var line in File.ReadLines(dataFile).Skip(1))
            {
                var cells = line.Split(',', 3);
                if (cells.Length == 3 && cells[0].Trim().Equals(ticker, StringComparison.OrdinalIgnoreCase)
                    && DateOnly.TryParseExact(cells[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    quotes[date] = cells[2].Trim();
                }
            }

            var csv = new StringBuilder("Data,Otwarcie,Najwyzszy,Najnizszy,Zamkniecie,Wolumen\r\n");
            var rows = 0;
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                {
                    continue;
                }

                var last = quotes.LastOrDefault(pair => pair.Key <= day);
                if (last.Value is not null)
                {
                    csv.Append(Iso(day)).Append(',').Append(last.Value).Append("\r\n");
                    rows++;
                }
            }

            return rows == 0
                ? Results.Text("Brak danych", "text/plain; charset=utf-8")
                : Results.Text(csv.ToString(), "text/csv; charset=utf-8");
        });
    }

    private static bool TryParseStooqDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
