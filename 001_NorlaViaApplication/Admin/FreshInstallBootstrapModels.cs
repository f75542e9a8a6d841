/*
 * Request and result records for setting up a fresh install with an administrator account, plus a
 * service that either bootstraps the install or ensures the administrator exists.
 */
namespace NorlaVia.Application.Admin;

public sealed record FreshInstallBootstrapRequest(
    string DatabasePath,
    string Email,
    string Password,
    string OrganizationName = "Moja organizacja",
    string BaseCurrency = "PLN");

public sealed record FreshInstallBootstrapResult(
    bool Created,
    int UserId,
    long OrganizationAccountId,
    string Username,
    bool AdministratorCredentialsUpdated = false);

public interface IFreshInstallBootstrapService
{
    Task<FreshInstallBootstrapResult> BootstrapAsync(
        FreshInstallBootstrapRequest request,
        CancellationToken cancellationToken = default);

    Task<FreshInstallBootstrapResult> EnsureAdministratorAsync(
        FreshInstallBootstrapRequest request,
        CancellationToken cancellationToken = default);
}
