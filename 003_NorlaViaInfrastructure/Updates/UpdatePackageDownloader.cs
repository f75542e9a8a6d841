/*
 * Streams a package from the offer's URI into a ".part" file in the downloads folder, hashing the
 * bytes and reporting progress as they arrive. Only after both the size and the SHA-256 match the
 * feed is the file moved to its final name. On a mismatch the partial file is deleted and an
 * exception is thrown.
 */
using System.Globalization;
using System.Security.Cryptography;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Updates;

namespace NorlaVia.Infrastructure.Updates;

/// <summary>Pobiera paczkę z feedu do <c>{UpdatesDirectory}/downloads</c> i sprawdza jej rozmiar oraz SHA-256 z feedu.</summary>
internal sealed class UpdatePackageDownloader(IHttpClientFactory httpClientFactory, IAppPaths appPaths) : IUpdatePackageDownloader
{
    private const string Step = "download_package";

    public async Task<string> DownloadAsync(UpdateFeedPackageOffer offer, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var directory = Directory.CreateDirectory(Path.Combine(appPaths.UpdatesDirectory, "downloads")).FullName;
        // The file name is the last segment of the package URI path.
        var destination = Path.Combine(directory, Path.GetFileName(offer.PackageUri.LocalPath));
        // FileMode.Create below truncates any ".part" file left by an earlier attempt.
        var temporary = destination + ".part";
        var expectedBytes = offer.Package.SizeBytes;

        var client = httpClientFactory.CreateClient(UpdateFeedClient.HttpClientName);
        // Reading after the headers lets the body stream in chunks instead of being buffered
        // whole. A non-success status throws before any file is created.
        using var response = await client.GetAsync(offer.PackageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        long received = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                // The percentage is capped at 100 and guarded against a zero size. For example,
                // 1,024,000 of 2,048,000 bytes gives 50 and the text "1000 of 2000 KiB".
                progress?.Report(new UpdateProgress(
                    Step,
                    UpdateProgress.GetDisplayName(Step),
                    string.Create(CultureInfo.InvariantCulture, $"Pobrano {received / 1024} KiB z {expectedBytes / 1024} KiB."),
                    (int)Math.Min(100, received * 100 / Math.Max(1, expectedBytes)),
                    100));
            }
        }

        var actualSha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
        // Both streams are closed by this point, so the file can be deleted or moved. When both
        // checks fail, the size message is the one reported.
        if (received != expectedBytes || !UpdateFeedSelector.Sha256Matches(offer.Package.Sha256, actualSha256))
        {
            File.Delete(temporary);
            throw new InvalidDataException(received != expectedBytes
                ? $"Pobrana paczka ma {received} B, a feed podaje {expectedBytes} B."
                : "Suma SHA-256 pobranej paczki nie zgadza się z feedem.");
        }

        // An existing package with the same name is replaced.
        File.Move(temporary, destination, overwrite: true);
        return destination;
    }
}
