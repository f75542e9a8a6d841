/*
 * Returns the allowed module keys as a read-only set and checks access to a single module key.
 */
namespace NorlaVia.Application.Security;

public interface IPermissionService
{
    Task<IReadOnlySet<string>> GetAllowedModulesAsync(CancellationToken cancellationToken = default);

    Task<bool> CanAccessAsync(string moduleKey, CancellationToken cancellationToken = default);
}
