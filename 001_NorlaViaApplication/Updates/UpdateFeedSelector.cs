/*
 * Stateless helpers for consuming an update feed. They build a per-channel base URI from the feed
 * URL and pick the package that upgrades the current version to the highest parseable target. They
 * resolve that package's file against the channel base and compare SHA-256 hex strings.
 * ResolvePackageUri expects the base from BuildChannelBaseUri, whose trailing slash keeps relative
 * file names inside the channel folder.
 */
namespace NorlaVia.Application.Updates;

public static class UpdateFeedSelector
{
    public static Uri BuildChannelBaseUri(string feedUrl, string releaseChannel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feedUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseChannel);

        var baseText = feedUrl.EndsWith('/') ? feedUrl : feedUrl + "/";
        // Strips whitespace and slashes, so " /beta/ " becomes "beta" before the closing slash is
        // added.
        var segment = releaseChannel.Trim().Trim('/');
        return new Uri(new Uri(baseText, UriKind.Absolute), segment + "/");
    }

    public static UpdateFeedPackageEntry? FindPackageForVersion(UpdateFeedDocument feed, string currentVersion, string expectedChannel)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedChannel);

        // A feed published for a different channel offers nothing, whatever packages it lists.
        if (!string.Equals(feed.Channel, expectedChannel, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        UpdateFeedPackageEntry? best = null;
        Version? bestTo = null;
        foreach (var candidate in feed.Packages)
        {
            if (!string.Equals(candidate.FromVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryParseVersion(candidate.ToVersion, out var to))
            {
                // A target that can't be parsed is kept only as a fallback while nothing else has
                // been seen; any later parseable target replaces it, because bestTo is still null.
                if (best is null)
                {
                    best = candidate;
                }

                continue;
            }

            // Strictly greater, so among equal targets the first listed wins.
            if (bestTo is null || to > bestTo)
            {
                best = candidate;
                bestTo = to;
            }
        }

        return best;
    }

    public static Uri ResolvePackageUri(Uri channelBaseUri, UpdateFeedPackageEntry package)
    {
        ArgumentNullException.ThrowIfNull(channelBaseUri);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(package.File);

        // A file given as an absolute URL is used as-is and ignores the channel base.
        if (Uri.TryCreate(package.File, UriKind.Absolute, out var absolute))
        {
            return absolute;
        }

        return new Uri(channelBaseUri, package.File);
    }

    public static bool Sha256Matches(string expectedHex, string actualHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || string.IsNullOrWhiteSpace(actualHex))
        {
            return false;
        }

        var expected = expectedHex.Trim();
        var actual = actualHex.Trim();
        // Trimmed and case-insensitive, so " AB12 " matches "ab12"; a blank value on either side
        // never matches.
        return expected.Length == actual.Length
               && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParseVersion(string value, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Version.TryParse needs two to four numeric parts, so "1" or "1.2-beta" fail here.
        return Version.TryParse(value.Trim(), out version);
    }
}
