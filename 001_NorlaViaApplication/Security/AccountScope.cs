/*
 * Holds the selected account id. Null clears it, and zero or a negative id throws and keeps the
 * earlier value.
 */
namespace NorlaVia.Application.Security;

internal sealed class AccountScope : IAccountScope
{
    public long? CurrentAccountId { get; private set; }

    public void SetCurrent(long? accountId)
    {
        if (accountId is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId), "Identyfikator konta musi być dodatni.");
        }

        CurrentAccountId = accountId;
    }
}
