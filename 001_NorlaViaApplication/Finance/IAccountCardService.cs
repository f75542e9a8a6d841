/*
 * Declares card management under a financial account: listing, saving from a draft, deleting and
 * toggling the active state. Every call on an existing card takes the owning account id as well as
 * the card id.
 */
namespace NorlaVia.Application.Finance;

public interface IAccountCardService
{
    Task<IReadOnlyList<AccountCardListItem>> ListAsync(int financialAccountId, CancellationToken cancellationToken = default);

    Task<AccountCardListItem> SaveAsync(AccountCardDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(int financialAccountId, long cardId, CancellationToken cancellationToken = default);

    Task ToggleActiveAsync(int financialAccountId, long cardId, CancellationToken cancellationToken = default);
}
