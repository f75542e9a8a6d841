// Uruchamia zaślepki serwerów zewnętrznych na 127.0.0.1 (program i testy).
using System.Net;
using System.Net.Sockets;

namespace NorlaVia.Stubs;

public sealed record StubOptions(int SmtpPort, string SmtpUser, string SmtpPassword, string MailDirectory)
{
    public static StubOptions Parse(string[] args)
    {
        string Value(string name, string fallback)
        {
            var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        return new StubOptions(
            int.Parse(Value("--smtp-port", "2525"), System.Globalization.CultureInfo.InvariantCulture),
            Value("--smtp-user", "norlavia"),
            Value("--smtp-password", "norlavia-stub"),
            Value("--mail-dir", Path.Combine(Path.GetTempPath(), "norlavia-stub-mail")));
    }
}

public sealed class StubHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();

    private StubHost(SmtpStub smtp)
    {
        Smtp = smtp;
    }

    public SmtpStub Smtp { get; }

    /// <summary>Port 0 wybiera wolny port.</summary>
    public static Task<StubHost> StartAsync(StubOptions options, TextWriter log)
    {
        var smtpPort = options.SmtpPort == 0 ? FreePort() : options.SmtpPort;
        var host = new StubHost(new SmtpStub(smtpPort, options.SmtpUser, options.SmtpPassword, options.MailDirectory, log));
        host.Smtp.Start(host._stop.Token);
        return Task.FromResult(host);
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await Smtp.StopAsync();
        _stop.Dispose();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
