/*
 * Keeps the signed-in user in memory. SignIn rejects null and replaces any current user, and
 * SignOut clears it.
 */
using System;

namespace NorlaVia.Application.Security;

internal sealed class UserSession : IUserSession
{
    public AuthenticatedUser? CurrentUser { get; private set; }

    public void SignIn(AuthenticatedUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        CurrentUser = user;
    }

    public void SignOut()
    {
        CurrentUser = null;
    }
}
