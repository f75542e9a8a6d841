/*
 * Three synchronous Require calls return the current user, an editor or a membership.
 */
namespace NorlaVia.Application.Security;

public interface IAuthorizationService
{
    AuthenticatedUser RequireUser();

    AuthorizedEditor RequireEdit();

    AccountMembership RequireManage();
}
