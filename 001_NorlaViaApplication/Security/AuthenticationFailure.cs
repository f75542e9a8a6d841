/*
 * Lists the reasons a sign-in can fail, with None first, so None is the enum's default value.
 */
namespace NorlaVia.Application.Security;

public enum AuthenticationFailure
{
    None,
    InvalidCredentials,
    InactiveUser,
    Locked,
    RequiresTwoFactor,
    InvalidTwoFactorCode
}
