// Zaślepka serwera aktualizacji NorlaVia (Updates:FeedUrl): serwuje z katalogu danych
// <data>/updates/<kanał>/ dokument feedu kanału (feed.json) i paczki ZIP, o które prosi klient feedu
// i pobieranie paczek. Program wskazuje ją ustawieniem Updates:FeedUrl = http://127.0.0.1:<port>/updates.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace NorlaVia.Stubs;

public sealed partial class StubHost
{
    private static void MapUpdateFeed(WebApplication app, string dataDirectory)
    {
        app.MapGet("/updates/{channel}/{file}", (string channel, string file) =>
        {
            if (Path.GetFileName(channel) != channel || Path.GetFileName(file) != file || channel is "." or ".." || file is "." or "..")
            {
                return Results.NotFound();
            }

            var path = Path.Combine(dataDirectory, "updates", channel, file);
            return File.Exists(path)
                ? Results.File(path, file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/zip")
                : Results.NotFound();
        });
    }
}
