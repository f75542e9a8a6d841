/*
 * Gates the alpha services on the "gpw_alpha" permission from IPermissionService. The services
 * call EnsureUnlockedAsync before any database work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaLicenseGate : IAlphaLicenseGate
{
    private readonly IPermissionService _permissionService;

    public AlphaLicenseGate(IPermissionService permissionService)
    {
        _permissionService = permissionService;
    }

    public Task<bool> IsUnlockedAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is cached here, so every call asks the permission service again.
        return _permissionService.CanAccessAsync("gpw_alpha", cancellationToken);
    }

    /// <summary>
    /// Turns a false answer into AlphaLicenseRequiredException, so callers can gate with one
    /// awaited call.
    /// </summary>
    public async Task EnsureUnlockedAsync(CancellationToken cancellationToken = default)
    {
        var ok = await IsUnlockedAsync(cancellationToken);
        if (!ok)
        {
            throw new AlphaLicenseRequiredException();
        }
    }
}
