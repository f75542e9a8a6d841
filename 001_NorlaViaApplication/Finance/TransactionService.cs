/*
 * Creates, updates, reads, lists and deletes financial transactions for the selected organization
 * account, leaving validation and storage to the store. Reads pass straight to the store, while
 * writes first require edit rights. A save runs in a fixed order: rights and account checks, store
 * validation, a duplicate check unless the draft confirms it, a contribution-limit check for
 * transfers into a portfolio, then an atomic write and a re-read.
 */
using NorlaVia.Application.Security;

namespace NorlaVia.Application.Finance;

/// <summary>
/// Form input for a transaction. A null Id means a new transaction, and a value means an update of
/// that one.
/// </summary>
public sealed record TransactionDraft(
    long? Id,
    string Type,
    decimal Amount,
    DateOnly TransactionDate,
    int FinancialAccountId,
    int? CategoryId,
    string Currency,
    string? Payee,
    string? Description,
    string? Tags,
    int? DestinationFinancialAccountId,
    int? DestinationPortfolioId,
    decimal? FxRate,
    decimal? DestinationAmount,
    string? DestinationCurrency,
    bool ConfirmDuplicate,
    long? ProjectId = null,
    string? GoalScope = null,
    int? GoalId = null,
    long? AssetId = null,
    long? InsuranceId = null);

/// <summary>
/// Carries the name of the failing draft field along with the message.
/// </summary>
public sealed class TransactionValidationException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}

/// <summary>
/// Callers can show DuplicateId, then resubmit with ConfirmDuplicate set to skip this check.
/// </summary>
public sealed class DuplicateTransactionException(long duplicateId) : Exception($"Podobna transakcja już istnieje (#{duplicateId}). Potwierdź zapis.")
{
    public long DuplicateId { get; } = duplicateId;
}

public sealed class TransactionService(ITransactionStore store, IAccountScope accountScope, IAuthorizationService authorization, TimeProvider timeProvider) : ITransactionService
{
    public Task<TransactionListResult> ListAsync(TransactionListFilters filters, CancellationToken cancellationToken = default) =>
        store.ListAsync(filters, cancellationToken);

    public Task<TransactionFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default) =>
        store.GetFormOptionsAsync(cancellationToken);

    public Task<TransactionListItem?> GetAsync(long id, CancellationToken cancellationToken = default) =>
        store.GetAsync(id, cancellationToken);

    public async Task<TransactionListItem> SaveAsync(TransactionDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        // A save with no selected organization account is refused before any store call.
        var organizationAccountId = accountScope.CurrentAccountId ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        var validated = await store.ValidateAsync(draft, cancellationToken);
        if (!draft.ConfirmDuplicate)
        {
            // A new draft has a null Id and passes 0 here.
            var duplicateId = await store.FindDuplicateIdAsync(validated, draft.Id ?? 0, cancellationToken);
            if (duplicateId is not null) throw new DuplicateTransactionException(duplicateId.Value);
        }
        // A null, zero or negative portfolio id skips the limit check.
        if (validated.Type == TransactionTypes.Transfer && validated.DestinationPortfolioId is > 0)
            await store.AssertContributionLimitAsync(organizationAccountId, validated.DestinationPortfolioId.Value, validated.TransactionDate, validated.Amount, validated.DestinationAmount, draft.Id, cancellationToken);
        // The timestamp comes from the injected TimeProvider in UTC, so tests can fix the clock.
        var id = await store.SaveAtomicAsync(new(validated, draft.Id, editor.User.Id, organizationAccountId, timeProvider.GetUtcNow().UtcDateTime), cancellationToken);
        // Re-reading returns the stored, list-shaped row, and a missing row fails the call.
        return await store.GetAsync(id, cancellationToken) ?? throw new InvalidOperationException("Nie udało się odczytać zapisanej transakcji.");
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await store.DeleteAtomicAsync(id, cancellationToken);
    }
}
