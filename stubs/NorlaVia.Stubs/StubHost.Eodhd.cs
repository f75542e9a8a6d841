// Zaślepka EODHD (https://eodhd.com/api/), źródła notowań GPW Alpha (EodhdMarketDataFeed):
// GET api/exchange-symbol-list/{EX} i GET api/eod/{SYM} w formacie JSON EODHD, z pliku data/eodhd.json.
// Program: AlphaData:BaseUrl = http://127.0.0.1:<port>/api/ oraz dowolny AlphaData:ApiKey.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace NorlaVia.Stubs;

public sealed partial class StubHost
{
    private static void MapEodhd(WebApplication app, string dataDirectory)
    {
        var dataFile = Path.Combine(dataDirectory, "eodhd.json");
        JsonNode Load() => JsonNode.Parse(File.ReadAllText(dataFile))!;
        static bool MissingToken(HttpRequest request) => string.IsNullOrWhiteSpace(request.Query["api_token"]);
        static IResult Unauthenticated() =>
            Results.Json(new { error = "Unauthenticated: api_token is required." }, statusCode: StatusCodes.Status401Unauthorized);
        static DateOnly? ParseDate(string? text) =>
            DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

        // Lista symboli giełdy: delisted=1 zwraca spółki wycofane, type=common_stock tylko akcje zwykłe.
        app.MapGet("/api/exchange-symbol-list/{exchange}", (string exchange, HttpRequest request) =>
        {
            if (MissingToken(request))
            {
                return Unauthenticated();
            }

            var rows = Load()["exchanges"]?[exchange.ToUpperInvariant()]?.AsArray();
            if (rows is null)
            {
                return Results.Text("Exchange Not Found.", statusCode: StatusCodes.Status404NotFound);
            }

            var delisted = request.Query["delisted"] == "1";
            var type = request.Query["type"].ToString();
            var list = new JsonArray();
            foreach (var row in rows)
            {
                if (row!["Delisted"]!.GetValue<bool>() != delisted)
                {
                    continue;
                }

                if (type == "common_stock" && row["Type"]?.GetValue<string>() != "Common Stock")
                {
                    continue;
                }

                var item = row.DeepClone().AsObject();
                item.Remove("Delisted");
                list.Add(item);
            }

            // Returns JSON whatever fmt says, whereas the public EODHD API answers in CSV unless
            // fmt=json is passed.
            return Results.Content(list.ToJsonString(), "application/json");
        });

        // Notowania dzienne symbolu (np. PKN.WAR, WIG.INDX) w zakresie from..to (włącznie), rosnąco po dacie.
        app.MapGet("/api/eod/{symbol}", (string symbol, HttpRequest request) =>
        {
            if (MissingToken(request))
            {
                return Unauthenticated();
            }

            var bars = Load()["eod"]?[symbol.ToUpperInvariant()]?.AsArray();
            if (bars is null)
            {
                return Results.Text("Ticker Not Found.", statusCode: StatusCodes.Status404NotFound);
            }

            var from = ParseDate(request.Query["from"]) ?? DateOnly.MinValue;
            var to = ParseDate(request.Query["to"]) ?? DateOnly.MaxValue;
            var list = new JsonArray();
            foreach (var bar in bars.OrderBy(x => x!["date"]!.GetValue<string>(), StringComparer.Ordinal))
            {
                var date = DateOnly.ParseExact(bar!["date"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (date >= from && date <= to)
                {
                    list.Add(bar.DeepClone());
                }
            }

            // Always returns daily bars as JSON, because fmt and period are ignored here. The
            // public EODHD API defaults to CSV without fmt=json and can return weekly or monthly
            // bars through period.
            return Results.Content(list.ToJsonString(), "application/json");
        });
    }
}
