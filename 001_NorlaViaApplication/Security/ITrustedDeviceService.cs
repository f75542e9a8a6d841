namespace NorlaVia.Application.Security;

/// <summary>
/// Operations around the per-machine "trust this device" cookie.
/// </summary>
public interface ITrustedDeviceService
{
    /// <summary>True when the current device is trusted for the given user id.</summary>
    Task<bool> IsCurrentDeviceTrustedAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Marks the current device as trusted for the given user id.</summary>
    Task TrustCurrentDeviceAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Removes the trust of the current device.</summary>
    Task ClearCurrentDeviceAsync(CancellationToken cancellationToken = default);

    /// <summary>Revokes every device a user owns.</summary>
    Task RevokeAllForUserAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Lists trusted devices.</summary>
    Task<IReadOnlyList<TrustedDeviceInfo>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Revokes one device by id.</summary>
    Task RevokeAsync(int deviceId, CancellationToken cancellationToken = default);
}
