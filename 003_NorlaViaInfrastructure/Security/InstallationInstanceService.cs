/*
 * Provides an identifier for this installation. It reads the identifier from the file at the app's
 * instance-id path, creates a new GUID there if the file is missing or blank, and caches the
 * result in memory. Every call runs under one lock, so concurrent callers in the process get the
 * same value and only one of them creates the file.
 */
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Security;

internal sealed class InstallationInstanceService : IInstallationInstanceService
{
    private readonly IAppPaths _appPaths;
    private readonly object _gate = new();
    private string? _cached;

    public InstallationInstanceService(IAppPaths appPaths)
    {
        _appPaths = appPaths;
    }

    public string GetOrCreateInstanceId()
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(_cached))
            {
                return _cached!;
            }

            var path = _appPaths.InstanceIdPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(path))
            {
                // Content is trimmed, and a file that is empty or whitespace-only falls through
                // and gets a freshly generated id written over it.
                var existing = (File.ReadAllText(path) ?? string.Empty).Trim();
                if (existing.Length > 0)
                {
                    _cached = existing;
                    return existing;
                }
            }

            var created = Guid.NewGuid().ToString("D");
            // The id goes to a sibling .tmp file first and is then moved over the target, so an
            // interrupted write leaves the temp file rather than a truncated id file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, created);
            File.Move(tmp, path, overwrite: true);

            _cached = created;
            return created;
        }
    }
}
