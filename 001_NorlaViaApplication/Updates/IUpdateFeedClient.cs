/*
 * Asks the update feed for the next package after a given version, or null.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdateFeedClient
{
    Task<UpdateFeedPackageOffer?> FindNextPackageAsync(string currentVersion, CancellationToken cancellationToken = default);
}
