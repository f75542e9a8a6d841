// Uruchamia zaślepki serwerów zewnętrznych na 127.0.0.1 (program i testy): serwer SMTP oraz
// jeden serwer HTTP, na którym każda zaślepka HTTP rejestruje swoje ścieżki (StubHost.<Nazwa>.cs).
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Stubs;

/// <param name="HttpPort">Port serwera HTTP zaślepek; 0 wybiera wolny port.</param>
/// <param name="DataDirectory">Katalog plików danych zaślepek HTTP (domyślnie <c>stubs/data</c>).</param>
public sealed record StubOptions(int SmtpPort, string SmtpUser, string SmtpPassword, string MailDirectory, int HttpPort = 0, string? DataDirectory = null)
{
    public string ResolvedDataDirectory => DataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");

    public static StubOptions Parse(string[] args)
    {
        string Value(string name, string fallback)
        {
            var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        var data = Value("--data-dir", string.Empty);
        return new StubOptions(
            int.Parse(Value("--smtp-port", "2525"), System.Globalization.CultureInfo.InvariantCulture),
            Value("--smtp-user", "norlavia"),
            Value("--smtp-password", "norlavia-stub"),
            Value("--mail-dir", Path.Combine(Path.GetTempPath(), "norlavia-stub-mail")),
            int.Parse(Value("--http-port", "5080"), System.Globalization.CultureInfo.InvariantCulture),
            data.Length == 0 ? null : Path.GetFullPath(data));
    }
}

public sealed partial class StubHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();

    private StubHost(SmtpStub smtp, WebApplication http, Uri httpBaseAddress)
    {
        Smtp = smtp;
        Http = http;
        HttpBaseAddress = httpBaseAddress;
    }

    public SmtpStub Smtp { get; }

    public WebApplication Http { get; }

    /// <summary>Adres serwera HTTP zaślepek, zakończony ukośnikiem.</summary>
    public Uri HttpBaseAddress { get; }

    /// <summary>Port 0 wybiera wolny port.</summary>
    public static async Task<StubHost> StartAsync(StubOptions options, TextWriter log)
    {
        var smtpPort = options.SmtpPort == 0 ? FreePort() : options.SmtpPort;
        var httpPort = options.HttpPort == 0 ? FreePort() : options.HttpPort;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        var app = builder.Build();
        var data = options.ResolvedDataDirectory;
        MapNbp(app, data);
        MapStooq(app, data);
        MapObligacje(app, data);
        MapEodhd(app, data);
        MapUpdateFeed(app, data);
        await app.StartAsync();

        var host = new StubHost(new SmtpStub(smtpPort, options.SmtpUser, options.SmtpPassword, options.MailDirectory, log), app, new Uri($"http://127.0.0.1:{httpPort}/"));
        host.Smtp.Start(host._stop.Token);
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await Smtp.StopAsync();
        await Http.StopAsync();
        await Http.DisposeAsync();
        _stop.Dispose();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
