/*
 * Starts the external updater. It checks the configured updater path, writes the request as JSON
 * to a fixed file in the updates folder, and then launches the updater with that file's path. The
 * file is written before the process starts, so the updater can read it at once; each launch
 * overwrites the previous request.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Updates;

namespace NorlaVia.Infrastructure.Updates;

/// <summary>
/// Zapisuje żądanie aktualizacji do <c>{UpdatesDirectory}/update-request.json</c> i uruchamia updater
/// (<c>Updates:UpdaterExecutablePath</c>, względna wobec katalogu programu) z <c>--request &lt;plik&gt;</c>.
/// </summary>
internal sealed class UpdateLauncher(IAppPaths appPaths, IOptions<UpdateOptions> options) : IUpdateLauncher
{
    public async Task LaunchAsync(UpdateExecutionRequest request, CancellationToken cancellationToken = default)
    {
        var executable = options.Value.UpdaterExecutablePath;
        // This is checked before anything is written, so a missing setting leaves no request file
        // behind.
        if (string.IsNullOrWhiteSpace(executable))
        {
            throw new InvalidOperationException("Nie skonfigurowano ścieżki updatera (Updates:UpdaterExecutablePath).");
        }

        Directory.CreateDirectory(appPaths.UpdatesDirectory);
        var requestPath = Path.Combine(appPaths.UpdatesDirectory, "update-request.json");
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(request), cancellationToken);

        // A relative setting is resolved against the application's base directory; an absolute
        // path is used as it is.
        var updaterPath = Path.GetFullPath(executable, AppContext.BaseDirectory);
        var startInfo = new ProcessStartInfo(updaterPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(updaterPath)!
        };
        startInfo.ArgumentList.Add("--request");
        startInfo.ArgumentList.Add(requestPath);
        // The method does not wait for the updater, and disposing the Process object only releases
        // its handle. A null from Process.Start becomes an exception.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Nie udało się uruchomić updatera.");
    }
}
