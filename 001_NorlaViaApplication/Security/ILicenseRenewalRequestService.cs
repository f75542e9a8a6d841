/*
 * Reads the renewal request status and submits a request, and both calls return the same result
 * type.
 */
namespace NorlaVia.Application.Security;

public interface ILicenseRenewalRequestService
{
    Task<LicenseRenewalRequestResult> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<LicenseRenewalRequestResult> SubmitAsync(CancellationToken cancellationToken = default);
}
