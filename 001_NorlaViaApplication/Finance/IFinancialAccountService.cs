/*
 * Declares listing, fetching, saving and deleting financial accounts by int id. GetAsync has a
 * nullable result, while SaveAsync returns a non-nullable list item.
 */
namespace NorlaVia.Application.Finance;

public interface IFinancialAccountService
{
    Task<IReadOnlyList<FinancialAccountListItem>> ListAsync(CancellationToken cancellationToken = default);

    Task<FinancialAccountListItem?> GetAsync(int id, CancellationToken cancellationToken = default);

    Task<FinancialAccountListItem> SaveAsync(FinancialAccountDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
