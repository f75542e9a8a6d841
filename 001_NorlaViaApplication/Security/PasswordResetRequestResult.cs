/*
 * Pairs a password reset status with a fixed Polish user message, through one factory per status.
 */
namespace NorlaVia.Application.Security;

public sealed record PasswordResetRequestResult(
    PasswordResetRequestStatus Status,
    string Message)
{
    /// <summary>
    /// The message is worded conditionally, so it does not reveal whether the account exists.
    /// </summary>
    public static PasswordResetRequestResult Accepted()
        => new(
            PasswordResetRequestStatus.Accepted,
            "Jeśli konto istnieje, wysłaliśmy kod na podany adres.");

    public static PasswordResetRequestResult RateLimited()
        => new(
            PasswordResetRequestStatus.RateLimited,
            "Zbyt wiele prób. Spróbuj ponownie za kilka minut.");

    /// <summary>
    /// Kept apart from Accepted so the user learns that the code was not sent.
    /// </summary>
    public static PasswordResetRequestResult MailUnavailable()
        => new(
            PasswordResetRequestStatus.MailUnavailable,
            "Nie udało się wysłać kodu e-mail. Sprawdź połączenie z internetem lub skontaktuj się z pomocą techniczną.");
}
