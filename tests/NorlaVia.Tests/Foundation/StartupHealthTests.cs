using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Foundation;
using NorlaVia.Infrastructure.Security;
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
        await EulaAcceptanceWriter.RecordAsync(app.DataDirectory, Path.Combine(AppContext.BaseDirectory, "regulamin"), TestApp.AdminEmail, "lic_test", false, null);
        var second = await health.CheckAsync();

        Assert.Empty(first.MissingTables);
        Assert.True(first.RequiresRegulaminAcceptance);
        Assert.StartsWith("Wymagana Rejestracja", first.Status);
        Assert.False(second.RequiresRegulaminAcceptance);
        Assert.Equal("Baza jest zgodna, ale licencja wymaga uwagi (missing).", second.Status);
        Assert.False(second.IsReady);
        Assert.True(File.Exists(Path.Combine(app.DataDirectory, "database", "alpha_research.sqlite")));
    }

    [Fact]
    public async Task Missing_database_is_reported_and_not_created()
    {
        var dataDirectory = TestApp.NewDataDirectory();
        await using var services = TestApp.Compose(dataDirectory);

        var result = await services.GetRequiredService<IStartupHealthService>().CheckAsync();

        Assert.False(result.IsReady);
        Assert.Contains("users", result.MissingTables);
        Assert.False(File.Exists(Path.Combine(dataDirectory, "database", "branoto.sqlite")));
    }
}
