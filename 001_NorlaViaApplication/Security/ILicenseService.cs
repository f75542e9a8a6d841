/*
 * Reads license status and activates a license from a source file path. It can also issue a
 * registration license for a customer email with an optional preferred license id.
 */
namespace NorlaVia.Application.Security;

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<LicenseActivationResult> ActivateFromFileAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);

    Task<LicenseActivationResult> IssueRegistrationLicenseAsync(
        string customerEmail,
        string? preferredLicenseId = null,
        CancellationToken cancellationToken = default);
}
