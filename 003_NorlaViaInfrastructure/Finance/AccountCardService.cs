/*
 * Lists, creates, updates, deletes and toggles payment cards attached to a financial account, each
 * call opening its own context from the factory. Every operation first checks that the financial
 * account exists and otherwise throws a validation error keyed to the account field. Listing only
 * requires a selected organisational account, while saving, deleting and toggling require edit
 * rights from the authorization service instead. Saved input is trimmed and normalised, and
 * results are returned as list items built by Map.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class AccountCardService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountScope accountScope,
    IAuthorizationService authorization) : IAccountCardService
{
    /// <summary>
    /// Checks only the shape NN/NN; the month range is checked separately in SaveAsync and the year
    /// is not checked at all.
    /// </summary>
    private static readonly Regex ValidThruPattern = new(@"^\d{2}/\d{2}$", RegexOptions.Compiled);

    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory = dbContextFactory;
    private readonly IAccountScope _accountScope = accountScope;
    private readonly IAuthorizationService _authorization = authorization;

    public async Task<IReadOnlyList<AccountCardListItem>> ListAsync(
        int financialAccountId,
        CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertPfAccountAsync(context, financialAccountId, cancellationToken);
        // Active cards come first because true sorts above false in descending order, then cards
        // are ordered by number.
        var rows = await context.AccountCards.AsNoTracking()
            .Where(card => card.FinancialAccountId == financialAccountId)
            .OrderByDescending(card => card.IsActive)
            .ThenBy(card => card.CardNumber)
            .ToListAsync(cancellationToken);
        return rows.Select(Map).ToList();
    }

    public async Task<AccountCardListItem> SaveAsync(
        AccountCardDraft draft,
        CancellationToken cancellationToken = default)
    {
        // The editor's user id is recorded only on new cards; updates keep the existing owner.
        var editor = _authorization.RequireEdit();
        var userId = editor.User.Id;
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertPfAccountAsync(context, draft.FinancialAccountId, cancellationToken);
        var cardNumber = draft.CardNumber?.Trim() ?? string.Empty;
        // The length limit applies after trimming, so surrounding spaces do not count toward the
        // 32 characters.
        if (string.IsNullOrEmpty(cardNumber) || cardNumber.Length > 32)
        {
            throw new FinanceValidationException("card_number", "Wymagany numer karty (max 32 znaki).");
        }

        // A missing or unrecognised type is silently replaced by DEBIT rather than rejected; for
        // example " credit " becomes CREDIT if that value is listed in AccountCardTypes.All,
        // otherwise DEBIT.
        var cardType = (draft.CardType ?? "DEBIT").Trim().ToUpperInvariant();
        if (!AccountCardTypes.All.Contains(cardType, StringComparer.Ordinal))
        {
            cardType = "DEBIT";
        }

        // Expiry is optional; an empty value skips validation and is stored as null.
        var validThru = draft.ValidThru?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(validThru))
        {
            if (!ValidThruPattern.IsMatch(validThru))
            {
                throw new FinanceValidationException("valid_thru", "Wpisz datę ważności w formacie MM/RR.");
            }

            // Example: 13/27 passes the pattern but parses to month 13 and is rejected, while
            // 09/27 is accepted.
            var month = int.Parse(validThru.AsSpan(0, 2), CultureInfo.InvariantCulture);
            if (month is < 1 or > 12)
            {
                throw new FinanceValidationException("valid_thru", "Miesiąc daty ważności musi mieścić się w zakresie 01–12.");
            }
        }

        var note = draft.Note?.Trim() ?? string.Empty;
        // Over-long notes are cut to 255 characters instead of raising an error.
        if (note.Length > 255)
        {
            note = note[..255];
        }

        var now = DateTime.UtcNow;
        AccountCard entity;
        // A positive id means an update; null, zero or negative ids create a new card.
        if (draft.Id is > 0)
        {
            // The card must also belong to the given financial account, so an id from another
            // account is reported as not found.
            entity = await context.AccountCards.FirstOrDefaultAsync(
                card => card.Id == draft.Id.Value && card.FinancialAccountId == draft.FinancialAccountId,
                cancellationToken)
                ?? throw new FinanceValidationException("id", "Nie znaleziono karty.");
            entity.CardNumber = cardNumber;
            entity.CardType = cardType;
            entity.ValidThru = string.IsNullOrEmpty(validThru) ? null : validThru;
            entity.IsActive = draft.IsActive;
            entity.Note = string.IsNullOrEmpty(note) ? null : note;
            entity.UpdatedAt = now;
        }
        else
        {
            entity = new AccountCard
            {
                UserId = userId,
                FinancialAccountId = draft.FinancialAccountId,
                CardNumber = cardNumber,
                CardType = cardType,
                ValidThru = string.IsNullOrEmpty(validThru) ? null : validThru,
                IsActive = draft.IsActive,
                Note = string.IsNullOrEmpty(note) ? null : note,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.AccountCards.Add(entity);
        }

        // Map runs after saving, so a new card's id reflects whatever the save assigned.
        await context.SaveChangesAsync(cancellationToken);
        return Map(entity);
    }

    public async Task DeleteAsync(
        int financialAccountId,
        long cardId,
        CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertPfAccountAsync(context, financialAccountId, cancellationToken);
        var entity = await context.AccountCards.FirstOrDefaultAsync(
            card => card.Id == cardId && card.FinancialAccountId == financialAccountId,
            cancellationToken);
        // Deleting a card that does not exist or belongs to another account is a silent no-op,
        // unlike ToggleActiveAsync, which throws.
        if (entity is not null)
        {
            context.AccountCards.Remove(entity);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task ToggleActiveAsync(
        int financialAccountId,
        long cardId,
        CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertPfAccountAsync(context, financialAccountId, cancellationToken);
        var entity = await context.AccountCards.FirstOrDefaultAsync(
            card => card.Id == cardId && card.FinancialAccountId == financialAccountId,
            cancellationToken)
            ?? throw new FinanceValidationException("id", "Nie znaleziono karty.");
        // Flips the current flag, so two calls in a row restore the original state.
        entity.IsActive = !entity.IsActive;
        entity.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
    }

    private static AccountCardListItem Map(AccountCard card) =>
        new(card.Id, card.FinancialAccountId, card.CardNumber, card.CardType, card.ValidThru, card.IsActive, card.Note);

    /// <summary>
    /// Checks existence only; it does not look at the account's type or active flag.
    /// </summary>
    private static async Task AssertPfAccountAsync(
        BranotoDbContext context,
        int financialAccountId,
        CancellationToken cancellationToken)
    {
        var exists = await context.FinancialAccounts.AnyAsync(account => account.Id == financialAccountId, cancellationToken);
        if (!exists)
        {
            throw new FinanceValidationException("pf_account_id", "Nie znaleziono konta PF.");
        }
    }

    private void EnsureScope()
    {
        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }
}
