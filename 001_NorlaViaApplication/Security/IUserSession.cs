/*
 * Contract that holds the current authenticated user, set by SignIn and ended by SignOut.
 */
namespace NorlaVia.Application.Security;

public interface IUserSession
{
    AuthenticatedUser CurrentUser { get; }
    void SignIn(AuthenticatedUser user);
    void SignOut();
}
