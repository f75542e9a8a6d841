/*
 * Builds the application's service provider over a new temporary data directory, whose SQLite
 * database FreshInstallBootstrapService creates with a fixed administrator and organisation.
 * Compose layers test settings over defaults that point external services at an unused local
 * address. Tests resolve services with Get, sign in with SignInAsync, and enable mail by writing a
 * producer-mail.env that targets the stub SMTP server from StartStubsAsync. Disposal releases the
 * provider and the SQLite pools before it deletes the directory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure;
using NorlaVia.Infrastructure.Admin;
using NorlaVia.Stubs;

namespace NorlaVia.Tests.Support;

/// <summary>
/// Program złożony tak jak w App.cs (<c>AddApplication().AddInfrastructure(configuration)</c>)
/// na świeżej bazie utworzonej przez instalator w katalogu tymczasowym.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string AdminEmail = "admin@norlavia.test";
    public const string AdminPassword = "Haslo-Testowe1";

    private TestApp(string dataDirectory, ServiceProvider services, FreshInstallBootstrapResult bootstrap)
    {
        DataDirectory = dataDirectory;
        Services = services;
        Bootstrap = bootstrap;
    }

    public string DataDirectory { get; }

    /// <summary>
    /// This is the same path CreateAsync passes to the bootstrap and the path Sql.Scalar opens.
    /// </summary>
    public string DatabasePath => Path.Combine(DataDirectory, "database", "branoto.sqlite");

    public ServiceProvider Services { get; }

    public FreshInstallBootstrapResult Bootstrap { get; }

    public static async Task<TestApp> CreateAsync(IDictionary<string, string?>? settings = null, bool bootstrap = true)
    {
        var dataDirectory = NewDataDirectory();
        // With bootstrap false, no database is created and Bootstrap holds zeros and an empty
        // string.
        var result = bootstrap
            ? await new FreshInstallBootstrapService(TimeProvider.System).BootstrapAsync(
                new FreshInstallBootstrapRequest(Path.Combine(dataDirectory, "database", "branoto.sqlite"), AdminEmail, AdminPassword, "Testowa organizacja"))
            : new FreshInstallBootstrapResult(false, 0, 0, string.Empty);
        return new TestApp(dataDirectory, Compose(dataDirectory, settings), result);
    }

    public static ServiceProvider Compose(string dataDirectory, IDictionary<string, string?>? settings = null)
    {
        // Adresy serwerów zewnętrznych domyślnie wskazują nieczynny port lokalny; testy podają adres zaślepki.
        var values = new Dictionary<string, string?>
        {
            ["Branoto:DataDirectory"] = dataDirectory,
            ["Nbp:BaseUrl"] = UnusedLocalAddress,
            ["Bonds:BaseUrl"] = UnusedLocalAddress,
            ["Stooq:BaseUrl"] = UnusedLocalAddress,
            ["AlphaData:BaseUrl"] = UnusedLocalAddress + "api/",
        };
        // A null value only adds a key that is not already present, so it cannot clear a default
        // address: {"Nbp:BaseUrl": null} keeps UnusedLocalAddress, while
        // {"Branoto:EnforceLicense": "false"} is added.
        foreach (var pair in settings ?? new Dictionary<string, string?>())
        {
            if (pair.Value is not null || !values.ContainsKey(pair.Key))
            {
                values[pair.Key] = pair.Value;
            }
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        // Registered so that services can also take IConfiguration from the container.
        services.AddSingleton<IConfiguration>(configuration);
        services.AddApplication().AddInfrastructure(configuration);
        return services.BuildServiceProvider();
    }

    public const string UnusedLocalAddress = "http://127.0.0.1:9/";

    /// <summary>
    /// Each call returns a fresh directory under the temp path, named by a 32-character GUID
    /// without dashes.
    /// </summary>
    public static string NewDataDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norlavia-tests", Guid.NewGuid().ToString("N"))).FullName;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Logowanie jak w LoginViewModel: uwierzytelnienie, potem wybór konta organizacji.</summary>
    public async Task<AuthenticatedUser> SignInAsync(string email = AdminEmail, string password = AdminPassword)
    {
        // An unsuccessful result fails the test here, with the failure value in the message.
        var result = await Get<IAuthenticationService>().AuthenticateAsync(email, password);
        Assert.True(result.IsSuccessful, $"Logowanie nie powiodło się: {result.Failure}");
        // Account selection runs only after authentication has succeeded, and it sets the account
        // the other services then use.
        await Get<IAccountContext>().ResolveAsync();
        return result.User!;
    }

    /// <summary>Ustawienia SMTP producenta w katalogu danych, wskazujące zaślepkę.</summary>
    public void UseMailStub(StubHost stub) =>
        File.WriteAllLines(Path.Combine(DataDirectory, "producer-mail.env"), StubMailSettings(stub).Select(pair => $"{pair.Key}={pair.Value}"));

    /// <summary>
    /// UseMailStub writes these as KEY=value lines; the port is read from the running stub rather
    /// than fixed.
    /// </summary>
    public static Dictionary<string, string> StubMailSettings(StubHost stub) => new()
    {
        ["SMTP_HOST"] = "127.0.0.1",
        ["SMTP_PORT"] = stub.Smtp.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["SMTP_SSL"] = "false",
        ["SMTP_USERNAME"] = StubUser,
        ["SMTP_PASSWORD"] = StubPassword,
        ["SMTP_FROM"] = "noreply@norlavia.test",
        ["SMTP_TO"] = "producent@norlavia.test",
    };

    public const string StubUser = "norlavia";
    public const string StubPassword = "norlavia-stub";

    public static Task<StubHost> StartStubsAsync() =>
        StubHost.StartAsync(new StubOptions(0, StubUser, StubPassword, NewDataDirectory()), TextWriter.Null);

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Clears pooled SQLite connections so the database file is not held open during the
        // delete; an IOException from the delete is ignored.
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(DataDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
