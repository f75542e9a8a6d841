// Zaślepka serwera SMTP producenta (w programie: smtp.mail.ovh.net przez MailKit) i serwera
// pocztowego planisty. Lokalny serwer SMTP na 127.0.0.1 z AUTH PLAIN/LOGIN bez TLS:
// każdą przyjętą wiadomość zapisuje jako plik .eml w katalogu poczty i wypisuje jej nagłówki.
using System.Buffers;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace NorlaVia.Stubs;

public sealed class SmtpStub
{
    private readonly SmtpServer.SmtpServer _server;
    private Task? _running;

    public SmtpStub(int port, string userName, string password, string mailDirectory, TextWriter log)
    {
        Port = port;
        MailDirectory = Directory.CreateDirectory(mailDirectory).FullName;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port))
                .AllowUnsecureAuthentication(true)
                .AuthenticationRequired(true))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(MailDirectory, log));
        services.Add(new Authenticator(userName, password));
        _server = new SmtpServer.SmtpServer(options, services);
    }

    public int Port { get; }

    public string MailDirectory { get; }

    public void Start(CancellationToken cancellationToken) => _running = _server.StartAsync(cancellationToken);

    public async Task StopAsync()
    {
        _server.Shutdown();
        if (_running is not null)
        {
            try
            {
                await _running;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>Wiadomości przyjęte dotąd, od najstarszej.</summary>
    public IReadOnlyList<MimeMessage> Messages() =>
        Directory.GetFiles(MailDirectory, "*.eml").Order(StringComparer.Ordinal).Select(path => MimeMessage.Load(path)).ToList();

    private sealed class Store(string directory, TextWriter log) : MessageStore
    {
        private int _sequence;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var bytes = buffer.ToArray();
            var message = MimeMessage.Load(new MemoryStream(bytes));
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _sequence):D4}.eml";
            await File.WriteAllBytesAsync(Path.Combine(directory, name), bytes, cancellationToken);

            log.WriteLine($"[smtp] {name}: od {message.From} do {message.To}, temat: {message.Subject}");
            return SmtpResponse.Ok;
        }
    }

    private sealed class Authenticator(string userName, string password) : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string pass, CancellationToken cancellationToken) =>
            Task.FromResult(user == userName && pass == password);
    }
}
