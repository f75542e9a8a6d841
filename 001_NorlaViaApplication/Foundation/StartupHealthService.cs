/*
 * Runs the startup checks in a fixed order: it probes the database, patches the local schema only
 * when the database is available, applies the alpha schema patch in every case, and then reads the
 * Regulamin and license statuses. It combines these into one StartupHealthResult. Its Status
 * message shows a required Regulamin acceptance first, then a license problem on an available
 * database, and otherwise the probe's own message.
 */
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;

namespace NorlaVia.Application.Foundation;

public sealed record StartupHealthResult(
    bool IsReady,
    bool RequiresRegulaminAcceptance,
    string Status,
    string DatabasePath,
    string DataDirectory,
    IReadOnlyCollection<string> MissingTables,
    LicenseStatus License,
    EulaStatus Eula);

internal sealed class StartupHealthService : IStartupHealthService
{
    private readonly IAppPaths _appPaths;
    private readonly IDatabaseProbe _databaseProbe;
    private readonly ILocalSchemaPatcher _localSchemaPatcher;
    private readonly IAlphaSchemaPatcher _alphaSchemaPatcher;
    private readonly ILicenseService _licenseService;
    private readonly IEulaLicenseService _eulaLicenseService;

    public StartupHealthService(
        IAppPaths appPaths,
        IDatabaseProbe databaseProbe,
        ILocalSchemaPatcher localSchemaPatcher,
        IAlphaSchemaPatcher alphaSchemaPatcher,
        ILicenseService licenseService,
        IEulaLicenseService eulaLicenseService)
    {
        _appPaths = appPaths;
        _databaseProbe = databaseProbe;
        _localSchemaPatcher = localSchemaPatcher;
        _alphaSchemaPatcher = alphaSchemaPatcher;
        _licenseService = licenseService;
        _eulaLicenseService = eulaLicenseService;
    }

    public async Task<StartupHealthResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var database = await _databaseProbe.CheckAsync(cancellationToken);

        // Cicha naprawa schematu, gdy baza jest dostepna.
        if (database.IsAvailable)
        {
            await _localSchemaPatcher.ApplyAsync(cancellationToken);
        }

        // Runs even when the probe reported the database unavailable, unlike the local patch
        // above.
        await _alphaSchemaPatcher.ApplyAsync(cancellationToken);

        // Regulamin: akceptacja wymagana przed glownym oknem.
        var eula = await _eulaLicenseService.GetStatusAsync(cancellationToken);

        var license = await _licenseService.GetStatusAsync(cancellationToken);
        // An unenforced license counts as fine whatever its validity, so IsEnforced false with
        // IsValid false still gives licenseOk true.
        var licenseOk = !license.IsEnforced || license.IsValid;

        var requiresEula = eula.AcceptanceRequired;

        // A user with no accepted version gets the registration prompt, and one with an earlier
        // acceptance gets the new-version prompt. When the database is unavailable and no
        // acceptance is needed, the probe's message is shown even if the license is also bad.
        var message = requiresEula
            ? (eula.AcceptedVersion is null
                ? $"Wymagana Rejestracja — zaakceptuj Regulamin i podaj adres e-mail."
                : $"Wymagana akceptacja nowej wersji Regulaminu ({eula.Bundled.Version}).")
            : database.IsAvailable && !licenseOk
                ? $"Baza jest zgodna, ale licencja wymaga uwagi ({license.Reason})."
                : database.Message;

        return new StartupHealthResult(
            IsReady: database.IsAvailable && licenseOk && !requiresEula,
            RequiresRegulaminAcceptance: eula.AcceptanceRequired,
            Status: message,
            DatabasePath: _appPaths.DatabasePath,
            DataDirectory: _appPaths.DataDirectory,
            MissingTables: database.MissingTables,
            License: license,
            Eula: eula);
    }
}
