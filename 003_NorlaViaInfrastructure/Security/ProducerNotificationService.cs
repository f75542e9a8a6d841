/*
 * Sends plain-text e-mails over SMTP with MailKit: registration and licence-renewal notices go to
 * the producer's configured recipient, and password-reset codes go to the address the caller
 * passes. Each public method formats a subject and body and hands them to SendAsync, which loads
 * and checks settings, builds the MIME message and talks to the server. Settings come from a
 * factory called on every send, so the env files are re-read each time and no connection is kept
 * between messages. Failures are logged and reported as false instead of thrown.
 */
using System.Text;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace NorlaVia.Infrastructure.Security;

/// <summary>Wysyła powiadomienia SMTP do producenta (<see cref="ProducerMailSettings"/>).</summary>
public sealed class ProducerNotificationService : IProducerNotificationService
{
    private readonly ILogger<ProducerNotificationService> _logger;
    /// <summary>
    /// Called afresh for each message; the internal constructor accepts any factory, for example
    /// one wrapping ProducerMailSettings.FromValues.
    /// </summary>
    private readonly Func<ProducerMailSettings> _settingsFactory;

    public ProducerNotificationService(ILogger<ProducerNotificationService> logger, IAppPaths appPaths)
        : this(logger, () => ProducerMailSettings.Load(appPaths))
    {
    }

    /// <summary>Tryb bez <see cref="IAppPaths"/> — bez podkatalogu DataDirectory.</summary>
    public ProducerNotificationService(ILogger<ProducerNotificationService> logger)
        : this(logger, () => ProducerMailSettings.Load())
    {
    }

    internal ProducerNotificationService(
        ILogger<ProducerNotificationService> logger,
        Func<ProducerMailSettings> settingsFactory)
    {
        _logger = logger;
        _settingsFactory = settingsFactory;
    }

    public Task<bool> SendRegistrationNotificationAsync(
        string customerEmail,
        string regulaminVersion,
        string licenseId,
        DateTimeOffset acceptedAt,
        CancellationToken cancellationToken = default)
    {
        // Settings are loaded here only to read ToAddress, and SendAsync loads them a second time,
        // so the sources are read twice per notice.
        var settings = _settingsFactory();
        return SendAsync(
            settings.ToAddress,
            $"Rejestracja / akceptacja Regulaminu HF ({regulaminVersion})",
            "Potwierdzenie Rejestracji / akceptacji Regulaminu aplikacji NorlaVia.\r\n\r\n"
            + $"E-mail Licencjobiorcy: {customerEmail}\r\n"
            + $"Wersja Regulaminu: {regulaminVersion}\r\n"
            + $"Numer Pliku licencyjnego (license_id): {licenseId}\r\n"
            + $"Data akceptacji: {acceptedAt:yyyy-MM-dd HH:mm:ss zzz}\r\n",
            cancellationToken);
    }

    public Task<bool> SendLicenseRenewalRequestAsync(
        string customerEmail,
        string licenseId,
        string sku,
        DateTimeOffset? expiresAt,
        string instanceId,
        DateTimeOffset requestedAt,
        CancellationToken cancellationToken = default)
    {
        var settings = _settingsFactory();
        // A missing expiry is written as fixed placeholder text instead of failing, and the
        // invariant culture keeps the date format independent of machine settings.
        var expires = expiresAt?.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture) ?? "(brak / wygasła)";
        return SendAsync(
            settings.ToAddress,
            "Wniosek o odnowienie licencji HF",
            "Wniosek o odnowienie Pliku licencyjnego aplikacji NorlaVia.\r\n\r\n"
            + $"E-mail Licencjobiorcy: {customerEmail}\r\n"
            + $"Aktualny license_id: {licenseId}\r\n"
            + $"SKU: {sku}\r\n"
            + $"Ważność do: {expires}\r\n"
            + $"Identyfikator instancji (instance_id): {instanceId}\r\n"
            + $"Data wniosku: {requestedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)}\r\n\r\n"
            + "Wygeneruj podpisany plik JSON z tym samym instance_id (np. php artisan branoto:license-sign --instance-id=...) i odeślij Licencjobiorcy.\r\n",
            cancellationToken);
    }

    public Task<bool> SendPasswordResetCodeAsync(
        string toEmail,
        string code,
        int validMinutes,
        CancellationToken cancellationToken = default)
    {
        // This goes to the user's address, yet it still uses the producer's SMTP account and needs
        // IsConfigured to be true.
        return SendAsync(
            toEmail,
            "Kod odzyskania hasła — NorlaVia",
            "Otrzymaliśmy prośbę o odzyskanie hasła w aplikacji NorlaVia.\r\n\r\n"
            + $"Twój kod weryfikacyjny: {code}\r\n\r\n"
            + $"Kod jest ważny przez {validMinutes} minut i można go użyć tylko raz.\r\n"
            + "Jeśli to nie Ty prosiłeś o zmianę hasła, zignoruj tę wiadomość.\r\n",
            cancellationToken);
    }

    private async Task<bool> SendAsync(string toAddress, string subject, string body,
        CancellationToken cancellationToken)
    {
        var settings = _settingsFactory();
        if (!settings.IsConfigured)
        {
            LogSmtpNotConfigured(_logger, null);
            return false;
        }

        // A blank recipient, such as a producer notice with no SMTP_TO set, is logged under the
        // send-failure event with no exception.
        if (string.IsNullOrWhiteSpace(toAddress))
        {
            LogSendFailure(_logger, null);
            return false;
        }

        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.FromDisplayName, settings.FromAddress));
            // Parse throws on a malformed address, and the catch below turns that into a logged
            // false.
            message.To.Add(MailboxAddress.Parse(toAddress.Trim()));
            message.Subject = subject;
            message.Body = new TextPart("plain")
            {
                Text = body,
            };
            // The body is declared as UTF-8 so the Polish characters in the text go out with a
            // matching charset.
            message.Body.ContentType.Charset = Encoding.UTF8.WebName;

            using var client = new SmtpClient();
            // UseSsl false lets MailKit upgrade through STARTTLS only if the server offers it;
            // otherwise the session stays unencrypted.
            var options = settings.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable;
            await client.ConnectAsync(settings.Host, settings.Port, options, cancellationToken);
            await client.AuthenticateAsync(settings.Username, settings.Password, cancellationToken);
            await client.SendAsync(message, cancellationToken);
            // The steps run in order: connect, authenticate, send, then a clean disconnect; the
            // using disposes the client even when a step throws.
            await client.DisconnectAsync(true, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure ends here and is reported as false, not rethrown, including
            // cancellation through the token and connection, authentication or parse errors.
            LogSendFailure(_logger, ex);
            return false;
        }
    }

    /// <summary>
    /// Events 4101 and 4102 keep send failures apart from skipped sends caused by missing
    /// configuration.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogSendFailure =
        LoggerMessage.Define(LogLevel.Warning, new EventId(4101, nameof(ProducerNotificationService)), "Nie udało się wysłać powiadomienia SMTP.");

    private static readonly Action<ILogger, Exception?> LogSmtpNotConfigured =
        LoggerMessage.Define(LogLevel.Warning, new EventId(4102, nameof(ProducerNotificationService)), "SMTP producenta nie jest skonfigurowany — pomijam powiadomienie.");
}
