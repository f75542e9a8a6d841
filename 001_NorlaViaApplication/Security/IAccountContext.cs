/*
 * IAccountContext resolves, selects and clears the current account membership. IAccountScope holds
 * a nullable current account id that SetCurrent replaces.
 */
namespace NorlaVia.Application.Security;

public interface IAccountContext
{
    AccountMembership? Current { get; }

    Task<AccountMembership?> ResolveAsync(CancellationToken cancellationToken = default);

    Task<bool> SelectAsync(long accountId, CancellationToken cancellationToken = default);

    void Clear();
}

public interface IAccountScope
{
    long? CurrentAccountId { get; }

    void SetCurrent(long? accountId);
}
