/*
 * Checks authorization in layers: RequireUser demands a signed-in user whose status is ACTIVE,
 * ignoring case, and RequireEdit and RequireManage call it first, then demand a current
 * organization membership with the edit or the manage flag. Each failure throws
 * UnauthorizedAccessException with a Polish message rather than returning false.
 */
namespace NorlaVia.Application.Security;

/// <summary>
/// Kto może co: zalogowany użytkownik, a do zapisu i zarządzania — jego członkostwo w bieżącym
/// koncie organizacji (<see cref="AccountMembership.CanEdit"/>, <see cref="AccountMembership.CanManage"/>).
/// </summary>
internal sealed class AuthorizationService(IUserSession userSession, IAccountContext accountContext) : IAuthorizationService
{
    public AuthenticatedUser RequireUser()
    {
        var user = userSession.CurrentUser ?? throw new UnauthorizedAccessException("Wymagane zalogowanie.");
        // A null status or any status other than ACTIVE is refused.
        if (!string.Equals(user.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Konto użytkownika jest nieaktywne.");
        }

        return user;
    }

    public AuthorizedEditor RequireEdit()
    {
        var user = RequireUser();
        var membership = RequireMembership();
        if (!membership.CanEdit)
        {
            throw new UnauthorizedAccessException("Brak uprawnień do zmian w tym koncie organizacji.");
        }

        return new AuthorizedEditor(user, membership);
    }

    public AccountMembership RequireManage()
    {
        // The user is checked only for its exceptions; unlike RequireEdit, only the membership is
        // returned.
        RequireUser();
        var membership = RequireMembership();
        if (!membership.CanManage)
        {
            throw new UnauthorizedAccessException("Brak uprawnień do zarządzania kontem organizacji.");
        }

        return membership;
    }

    private AccountMembership RequireMembership() =>
        accountContext.Current ?? throw new UnauthorizedAccessException("Brak aktywnego konta organizacji.");
}
