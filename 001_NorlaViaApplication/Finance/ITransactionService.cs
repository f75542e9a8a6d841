/*
 * Declares the caller-facing transaction operations. The list, form-options and get signatures
 * match ITransactionStore, where validation, duplicate lookup, limit checks and atomic saves are
 * separate steps.
 */
namespace NorlaVia.Application.Finance;

public interface ITransactionService
{
    Task<TransactionListResult> ListAsync(TransactionListFilters filters, CancellationToken cancellationToken = default);

    Task<TransactionFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<TransactionListItem?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<TransactionListItem> SaveAsync(TransactionDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
