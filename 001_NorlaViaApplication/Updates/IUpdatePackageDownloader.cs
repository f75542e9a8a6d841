/*
 * Downloads the package described by a feed offer, with optional progress reporting, and returns a
 * string.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdatePackageDownloader
{
    Task<string> DownloadAsync(
        UpdateFeedPackageOffer offer,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
