/*
 * Fetches the channel's feed.json over HTTP and asks UpdateFeedSelector for the package matching
 * the installed version, returning null when there is none. The offer carries the feed, the
 * package, its resolved download URI and the channel base URI, so later steps resolve against the
 * same base.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Updates;

namespace NorlaVia.Infrastructure.Updates;

/// <summary>
/// Czyta dokument feedu kanału (<c>{Updates:FeedUrl}/{Updates:ReleaseChannel}/feed.json</c>)
/// i wybiera paczkę dla zainstalowanej wersji (<see cref="UpdateFeedSelector"/>).
/// </summary>
internal sealed class UpdateFeedClient(IHttpClientFactory httpClientFactory, IOptions<UpdateOptions> options) : IUpdateFeedClient
{
    /// <summary>
    /// UpdatePackageDownloader creates its client under this same name.
    /// </summary>
    internal const string HttpClientName = "updates";
    private const string FeedDocumentName = "feed.json";

    public async Task<UpdateFeedPackageOffer?> FindNextPackageAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        var settings = options.Value;
        var channelBaseUri = UpdateFeedSelector.BuildChannelBaseUri(settings.FeedUrl!, settings.ReleaseChannel);
        var client = httpClientFactory.CreateClient(HttpClientName);
        // The document name is resolved relative to the base URI, so a last path segment without a
        // trailing '/' would be replaced. A JSON null body throws InvalidDataException, and a
        // non-success HTTP status throws from GetFromJsonAsync.
        var feed = await client.GetFromJsonAsync<UpdateFeedDocument>(new Uri(channelBaseUri, FeedDocumentName), cancellationToken)
            ?? throw new InvalidDataException("Dokument feedu aktualizacji jest pusty.");

        var package = UpdateFeedSelector.FindPackageForVersion(feed, currentVersion, settings.ReleaseChannel);
        return package is null
            ? null
            : new UpdateFeedPackageOffer(feed, package, UpdateFeedSelector.ResolvePackageUri(channelBaseUri, package), channelBaseUri);
    }
}
