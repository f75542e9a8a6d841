/*
 * Declares the storage-level steps for transactions. Besides listing and reading, it validates a
 * draft into a TransactionValidatedDraft, finds a duplicate while excluding a given id, checks a
 * contribution limit for a destination portfolio, and saves or deletes atomically.
 * FindDuplicateIdAsync takes the validated draft type, so validation has to come first.
 */
namespace NorlaVia.Application.Finance;

public interface ITransactionStore
{
    Task<TransactionListResult> ListAsync(TransactionListFilters filters, CancellationToken cancellationToken = default);

    Task<TransactionFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<TransactionListItem?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<TransactionValidatedDraft> ValidateAsync(TransactionDraft draft, CancellationToken cancellationToken = default);

    Task<long?> FindDuplicateIdAsync(TransactionValidatedDraft draft, long excludeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit check takes an optional destination amount and an optional transaction id to leave
    /// out.
    /// </summary>
    Task AssertContributionLimitAsync(
        long organizationAccountId,
        int destinationPortfolioId,
        DateOnly transactionDate,
        decimal amount,
        decimal? destinationAmount = null,
        long? excludeTransactionId = null,
        CancellationToken cancellationToken = default);

    Task<long> SaveAtomicAsync(TransactionSaveCommand command, CancellationToken cancellationToken = default);

    Task DeleteAtomicAsync(long id, CancellationToken cancellationToken = default);
}
