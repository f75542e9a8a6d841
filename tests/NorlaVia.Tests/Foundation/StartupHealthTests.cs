/*
 * Checks the startup health service against three databases: a freshly created test app, one
 * carrying a legacy insurance-expiry column on assets, and a data directory whose database was
 * never created. Together they show the check reporting missing tables, holding the start until
 * the regulamin and the licence are in order, and moving the legacy asset value into insurances.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Assets;
using NorlaVia.Application.Foundation;
using NorlaVia.Infrastructure.Security;
using NorlaVia.Tests.Assets;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Foundation;

public sealed class StartupHealthTests
{
    [Fact]
    public async Task Fresh_database_passes_the_probe_and_patchers_and_the_start_waits_for_the_regulamin_and_licence()
    {
        await using var app = await TestApp.CreateAsync();
        var health = app.Get<IStartupHealthService>();

        var first = await health.CheckAsync();
        // Records acceptance between the two checks, so the second check differs from the first
        // only by this step.
        await EulaAcceptanceWriter.RecordAsync(app.DataDirectory, Path.Combine(AppContext.BaseDirectory, "regulamin"), TestApp.AdminEmail, "lic_test", false, null);
        var second = await health.CheckAsync();

        Assert.Empty(first.MissingTables);
        Assert.True(first.RequiresRegulaminAcceptance);
        Assert.StartsWith("Wymagana Rejestracja", first.Status);
        Assert.False(second.RequiresRegulaminAcceptance);
        // With acceptance recorded the status moves on to the licence, and the app still isn't
        // ready.
        Assert.Equal("Baza jest zgodna, ale licencja wymaga uwagi (missing).", second.Status);
        Assert.False(second.IsReady);
        Assert.True(File.Exists(Path.Combine(app.DataDirectory, "database", "alpha_research.sqlite")));
    }

    [Fact]
    public async Task A_legacy_insurance_expiry_left_on_assets_moves_to_insurances_at_start()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        await app.Get<IAssetService>().SaveAsync(AssetsTestData.Asset("Auto", "VEHICLE", 40_000m, vehicleKind: "CAR"));
        // The legacy column is added by hand after the asset is saved, since the fresh schema
        // lacks it; the one asset gives one insurance row.
        app.Scalar("ALTER TABLE assets ADD COLUMN insurance_expiry_date TEXT");
        app.Scalar("UPDATE assets SET insurance_expiry_date = '2027-05-01'");

        await app.Get<IStartupHealthService>().CheckAsync();

        Assert.Equal("1", app.Scalar("SELECT COUNT(*) FROM insurances WHERE end_date = '2027-05-01'"));
    }

    [Fact]
    public async Task Missing_database_is_reported_and_not_created()
    {
        var dataDirectory = TestApp.NewDataDirectory();
        // Composes the services only, without TestApp.CreateAsync, so no database exists when the
        // check runs.
        await using var services = TestApp.Compose(dataDirectory);

        var result = await services.GetRequiredService<IStartupHealthService>().CheckAsync();

        Assert.False(result.IsReady);
        Assert.Contains("users", result.MissingTables);
        Assert.False(File.Exists(Path.Combine(dataDirectory, "database", "branoto.sqlite")));
    }
}
