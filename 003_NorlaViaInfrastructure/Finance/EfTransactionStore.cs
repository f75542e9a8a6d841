/*
 * Persists, deletes, validates and de-duplicates financial transactions with Entity Framework
 * Core, keeping account balances, loan repayments and investment portfolio figures in step with
 * each change. ValidateAsync turns a raw draft into normalized values and checks the records it
 * references. SaveAtomicAsync stores that kind of validated payload, and FindDuplicateIdAsync
 * compares it against existing rows. Save and delete each open a fresh context and a serializable
 * database transaction, so the funds check, the row change, the loan and portfolio cash-flow syncs
 * and the metric refresh commit or roll back together. Transaction and account lookups pass
 * through FinanceAccountScope with the injected account context and user session, so a row outside
 * that scope behaves as not found.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// EF Core implementation of <see cref="ITransactionStore"/>.
/// </summary>
public sealed partial class EfTransactionStore : ITransactionStore
{
    /// <summary>
    /// Each method opens and disposes its own context from this factory, so no tracked entities
    /// carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountScope _accountScope;
    /// <summary>
    /// Passed with _userSession to FinanceAccountScope to narrow queried transactions and accounts
    /// to the current scope.
    /// </summary>
    private readonly IAccountContext _accountContext;
    private readonly IUserSession _userSession;
    /// <summary>
    /// Supplies the timestamp for deletions; saves take theirs from the command instead.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public EfTransactionStore(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IAccountContext accountContext,
        IUserSession userSession,
        TimeProvider timeProvider)
    {
        _dbContextFactory = dbContextFactory;
        _accountScope = accountScope;
        _accountContext = accountContext;
        _userSession = userSession;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Inserts a new transaction, or updates the in-scope one named by command.ExistingId, and
    /// returns its Id after commit.
    /// </summary>
    public async Task<long> SaveAtomicAsync(
        TransactionSaveCommand command,
        CancellationToken cancellationToken = default)
    {
        var payload = command.Draft;
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Serializable isolation puts the balance read by the funds check in the same transaction
        // as the write. The finally block disposes the transaction, and disposing it without a
        // commit rolls the work back.
        var tx = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            var now = command.NowUtc;

            // Only outflows need cover. On an edit, ExistingId lets the check add back the old
            // amount so the row is not counted against itself: with a balance of 50 and an
            // existing 30 expense on the same account changed to 70, the check sees 80 and passes.
            if (payload.Type is "EXPENSE" or "TRANSFER")
            {
                await AssertSufficientFundsAsync(
                    context,
                    payload.FinancialAccountId,
                    payload.Amount,
                    command.ExistingId,
                    cancellationToken);
            }

            int? previousPortfolioId = null;
            FinancialTransaction entity;
            // A null, zero or negative ExistingId means insert.
            if (command.ExistingId is > 0)
            {
                var existingId = command.ExistingId.Value;
                var existing = await FinanceAccountScope.ApplyFinancialTransactions(
                        context.FinancialTransactions.Where(txn => txn.Id == existingId),
                        _accountContext,
                        _userSession)
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new TransactionValidationException("id", "Nie znaleziono transakcji.");

                // Captured before ApplyPayload overwrites it, so a transfer moved to another
                // portfolio, or away from portfolios entirely, still refreshes the portfolio it
                // left.
                previousPortfolioId = existing.DestinationPortfolioId;
                ApplyPayload(existing, payload);
                existing.UpdatedAt = now;
                entity = existing;
            }
            else
            {
                entity = new FinancialTransaction
                {
                    Type = payload.Type,
                    Amount = payload.Amount,
                    Currency = payload.Currency,
                    TransactionDate = payload.TransactionDate,
                    FinancialAccountId = payload.FinancialAccountId,
                    DestinationFinancialAccountId = payload.DestinationFinancialAccountId,
                    DestinationPortfolioId = payload.DestinationPortfolioId,
                    CategoryId = payload.CategoryId,
                    ProjectId = payload.ProjectId,
                    GoalScope = payload.GoalScope,
                    GoalId = payload.GoalId,
                    AssetId = payload.AssetId,
                    InsuranceId = payload.InsuranceId,
                    Payee = payload.Payee,
                    Description = payload.Description,
                    Tags = payload.Tags,
                    FxRate = payload.FxRate,
                    DestinationAmount = payload.DestinationAmount,
                    DestinationCurrency = payload.DestinationCurrency,
                    OrganizationAccountId = command.OrganizationAccountId,
                    UserId = command.UserId,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                // Only tracked here. The Id returned below is read after the saves that follow.
                context.FinancialTransactions.Add(entity);
            }

            // Runs before the first save, so changes it tracks on this context go out in the same
            // SaveChanges as the transaction row.
            await LoanRepaymentSync.SyncTransactionAsync(context, entity, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);

            // Only when destination is a portfolio, or the transaction previously had one.
            if (payload.DestinationPortfolioId is > 0 || previousPortfolioId is > 0)
            {
                // Runs after the first save, so the transaction row already exists. It gets its
                // own save before metrics are recomputed.
                await InvestCashflowSync.SyncPfTransferAsync(context, entity, now, cancellationToken);
                await context.SaveChangesAsync(cancellationToken);

                // Holds the old and new portfolio once each: moving from portfolio 3 to 5
                // refreshes both, and editing a transfer that stays in 3 refreshes 3 once.
                var portfolios = new HashSet<int>();
                if (previousPortfolioId is > 0)
                {
                    portfolios.Add(previousPortfolioId.Value);
                }

                if (entity.DestinationPortfolioId is > 0)
                {
                    portfolios.Add(entity.DestinationPortfolioId.Value);
                }

                await RefreshInvestPortfolioMetricsAsync(context, portfolios, now, cancellationToken);
            }

            // Reached only after every save and refresh succeeded. Any exception above skips the
            // commit.
            await tx.CommitAsync(cancellationToken);
            return entity.Id;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes one in-scope transaction by id. A missing or out-of-scope id throws the same
    /// validation error, keyed on "id", as an edit does.
    /// </summary>
    public async Task DeleteAtomicAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var tx = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            var row = await FinanceAccountScope.ApplyFinancialTransactions(
                    context.FinancialTransactions.Where(txn => txn.Id == id),
                    _accountContext,
                    _userSession)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new TransactionValidationException("id", "Nie znaleziono transakcji.");

            // Read before removal and used for the portfolio cleanup and refresh that follow.
            var organizationAccountId = row.OrganizationAccountId;
            var destinationPortfolioId = row.DestinationPortfolioId;
            var isPfTransfer = destinationPortfolioId is > 0;
            var now = _timeProvider.GetUtcNow().UtcDateTime;

            context.FinancialTransactions.Remove(row);

            if (isPfTransfer)
            {
                // Called before the single SaveChanges below, keyed by the row's organization
                // account and the deleted transaction's id.
                await InvestCashflowSync.DeletePfTransferAutosAsync(
                    context,
                    organizationAccountId,
                    id,
                    cancellationToken);
            }

            await context.SaveChangesAsync(cancellationToken);

            // The refresh runs after the save, so it reads data without the removed transfer.
            if (destinationPortfolioId is > 0)
            {
                await RefreshInvestPortfolioMetricsAsync(
                    context,
                    [destinationPortfolioId.Value],
                    now,
                    cancellationToken);
            }

            await tx.CommitAsync(cancellationToken);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Recomputes metrics for each distinct portfolio id. An id with no matching portfolio row is
    /// skipped, not treated as an error. The caller's timestamp is passed through so the refresh
    /// uses the same time as the change.
    /// </summary>
    private static async Task RefreshInvestPortfolioMetricsAsync(
        BranotoDbContext context,
        IEnumerable<int> portfolioIds,
        DateTime now,
        CancellationToken cancellationToken)
    {
        foreach (var portfolioId in portfolioIds.Distinct())
        {
            var portfolio = await context.InvestPortfolios
                .FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken);
            if (portfolio is null)
            {
                continue;
            }

            await Invest.PortfolioMetricsEngine.RefreshPortfolioAsync(context, portfolio, now, cancellationToken);
        }
    }

    /// <summary>
    /// Normalizes a raw draft and throws TransactionValidationException, with a field key, on the
    /// first rule that fails. AssertPfAccountAsync and GetPfAccountCurrencyAsync open their own
    /// contexts, outside any save transaction.
    /// </summary>
    public async Task<TransactionValidatedDraft> ValidateAsync(
        TransactionDraft draft,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty and spacing and case are normalized, so " expense " becomes
        // "EXPENSE". An empty value then fails the membership test.
        var type = (draft.Type ?? string.Empty).Trim().ToUpperInvariant();
        if (!TransactionTypes.All.Contains(type))
        {
            throw new TransactionValidationException("type", "Nieprawidłowy typ transakcji.");
        }

        // Amount must be positive; the type, not the sign, decides the direction of money.
        if (draft.Amount <= 0m)
        {
            throw new TransactionValidationException("amount", "Kwota musi być większa od zera.");
        }

        if (draft.FinancialAccountId <= 0)
        {
            throw new TransactionValidationException("pf_account_id", "Wymagane konto.");
        }

        await AssertPfAccountAsync(draft.FinancialAccountId, cancellationToken);

        // A non-positive optional id is treated as absent here and below, so 0 and null mean the
        // same.
        int? categoryId = draft.CategoryId is > 0 ? draft.CategoryId.Value : null;
        if (type is "INCOME" or "EXPENSE")
        {
            if (categoryId is null)
            {
                throw new TransactionValidationException("category_id", "Wymagana kategoria.");
            }

            // Only income and expense need a category, and it must be of the matching kind. A
            // transfer's category id passes through without this check.
            await AssertCategoryKindAsync(categoryId.Value, type, cancellationToken);
        }

        // Blank currency defaults to PLN; otherwise it is trimmed and upper-cased, so " eur"
        // becomes "EUR".
        var currency = string.IsNullOrWhiteSpace(draft.Currency)
            ? "PLN"
            : draft.Currency.Trim().ToUpperInvariant();

        long? destinationAccountId = null;
        int? destinationPortfolioId = null;
        decimal? fxRate = null;
        decimal? destinationAmount = null;
        string? destinationCurrency = null;

        // A transfer needs exactly one destination: an account or an investment portfolio, never
        // both and never neither.
        if (type == "TRANSFER")
        {
            int? toAccountId = draft.DestinationFinancialAccountId is > 0
                ? draft.DestinationFinancialAccountId.Value
                : null;
            int? toPortfolioId = draft.DestinationPortfolioId is > 0
                ? draft.DestinationPortfolioId.Value
                : null;

            if (toAccountId is null && toPortfolioId is null)
            {
                throw new TransactionValidationException("pf_to_account_id", "Wymagane konto docelowe lub portfel.");
            }

            if (toAccountId is not null && toPortfolioId is not null)
            {
                throw new TransactionValidationException(
                    "pf_to_account_id",
                    "Wybierz konto docelowe albo portfel inwestycyjny.");
            }

            if (toAccountId is not null)
            {
                destinationAccountId = toAccountId;
                await AssertPfAccountAsync(toAccountId.Value, cancellationToken);
                var toCurrency = await GetPfAccountCurrencyAsync(toAccountId.Value, cancellationToken);
                var suggestedCurrency = string.IsNullOrWhiteSpace(draft.DestinationCurrency)
                    ? null
                    : draft.DestinationCurrency.Trim().ToUpperInvariant();
                // The destination account's stored currency wins, then the draft's
                // DestinationCurrency, then the source currency.
                var resolvedDestinationCurrency = string.IsNullOrWhiteSpace(toCurrency)
                    ? (suggestedCurrency ?? currency)
                    : toCurrency.Trim().ToUpperInvariant();

                // For a cross-currency transfer, FxRate must be positive. Without a positive
                // DestinationAmount, the amount is derived by dividing when the source is PLN and
                // multiplying otherwise, rounded to 2 places away from zero: 400 PLN at 4 gives
                // 100, 100 EUR at 4.3 gives 430.00, and 10 PLN at 3 gives 3.33.
                if (!string.Equals(resolvedDestinationCurrency, currency, StringComparison.OrdinalIgnoreCase))
                {
                    if (draft.FxRate is null or <= 0m)
                    {
                        throw new TransactionValidationException("fx_rate", "Wymagany kurs dla przelewu walutowego.");
                    }

                    fxRate = draft.FxRate;
                    destinationAmount = draft.DestinationAmount is > 0m
                        ? draft.DestinationAmount
                        : Math.Round(
                            currency == "PLN"
                                ? draft.Amount / draft.FxRate!.Value
                                : draft.Amount * draft.FxRate!.Value,
                            2,
                            MidpointRounding.AwayFromZero);
                    destinationCurrency = resolvedDestinationCurrency;
                }
                else
                {
                    // Same currency: no FxRate is kept, and the destination amount defaults to the
                    // source amount.
                    destinationAmount = draft.DestinationAmount is > 0m
                        ? draft.DestinationAmount
                        : draft.Amount;
                    destinationCurrency = currency;
                }
            }
            else
            {
                // Portfolio transfers keep the source currency and use the source amount unless a
                // positive DestinationAmount is given. No FxRate is stored.
                destinationPortfolioId = toPortfolioId;
                await AssertPortfolioAsync(toPortfolioId!.Value, cancellationToken);
                destinationAmount = draft.DestinationAmount is > 0m ? draft.DestinationAmount : draft.Amount;
                destinationCurrency = currency;
            }
        }

        long? projectId = draft.ProjectId is > 0 ? draft.ProjectId.Value : null;
        if (projectId is not null)
        {
            await AssertProjectAsync(projectId.Value, cancellationToken);
        }

        int? goalId = draft.GoalId is > 0 ? draft.GoalId.Value : null;
        string? goalScope = null;
        if (goalId is not null)
        {
            // GoalScope is normalized and checked only when a goal is set; without a goal it stays
            // null.
            goalScope = GoalScopes.Normalize(draft.GoalScope);
            await AssertGoalAsync(goalId.Value, goalScope, cancellationToken);
        }

        long? assetId = draft.AssetId is > 0 ? draft.AssetId.Value : null;
        if (assetId is not null)
        {
            await AssertAssetAsync(assetId.Value, cancellationToken);
        }

        long? insuranceId = draft.InsuranceId is > 0 ? draft.InsuranceId.Value : null;
        if (insuranceId is not null)
        {
            await AssertInsuranceAsync(insuranceId.Value, cancellationToken);
        }

        // Destination fields stay null for income and expense, and FxRate stays null unless the
        // currencies differ.
        return new TransactionValidatedDraft(
            Type: type,
            Amount: draft.Amount,
            TransactionDate: draft.TransactionDate,
            FinancialAccountId: draft.FinancialAccountId,
            CategoryId: categoryId,
            Currency: currency,
            Payee: TrimToNull(draft.Payee),
            Description: TrimToNull(draft.Description),
            Tags: TrimToNull(draft.Tags),
            DestinationFinancialAccountId: destinationAccountId,
            DestinationPortfolioId: destinationPortfolioId,
            FxRate: fxRate,
            DestinationAmount: destinationAmount,
            DestinationCurrency: destinationCurrency,
            ProjectId: projectId,
            GoalScope: goalScope,
            GoalId: goalId,
            AssetId: assetId,
            InsuranceId: insuranceId);
    }

    /// <summary>
    /// Throws on the amount field when the balance, plus the old amount of the edited row if it was
    /// an outflow from the same account, is below the requested amount. The 0.0001 tolerance lets a
    /// balance of 99.99995 cover 100, while 99.99 fails. The message shows the balance to two
    /// decimals in pl-PL formatting.
    /// </summary>
    private static async Task AssertSufficientFundsAsync(
        BranotoDbContext context,
        int financialAccountId,
        decimal amount,
        long? excludeTxnId,
        CancellationToken cancellationToken)
    {
        var balance = await GetBalanceAsync(context, financialAccountId, cancellationToken);

        // The stored row is read untracked, so the add-back uses the amount saved before this
        // edit.
        if (excludeTxnId is > 0)
        {
            var existing = await context.FinancialTransactions
                .AsNoTracking()
                .FirstOrDefaultAsync(txn => txn.Id == excludeTxnId.Value, cancellationToken);
            if (existing is not null
                && existing.FinancialAccountId == financialAccountId
                && existing.Type is "EXPENSE" or "TRANSFER")
            {
                balance += existing.Amount;
            }
        }

        if (balance < amount - 0.0001m)
        {
            throw new TransactionValidationException(
                "amount",
                $"Niewystarczające środki na koncie (saldo: {balance.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL"))}).");
        }
    }

    /// <summary>
    /// Computes opening + income - expenses - transfers out + transfers in over all stored rows for
    /// the account, with no scope or date limit. For example, opening 1000, income 200, expenses
    /// 300, out 100 and in 50 gives 850. A missing account counts as opening 0.
    /// </summary>
    private static async Task<decimal> GetBalanceAsync(
        BranotoDbContext context,
        int financialAccountId,
        CancellationToken cancellationToken)
    {
        var opening = await context.FinancialAccounts
            .Where(account => account.Id == financialAccountId)
            .Select(account => (decimal?)account.OpeningBalance)
            .FirstOrDefaultAsync(cancellationToken) ?? 0m;

        var income = await context.FinancialTransactions
            .Where(txn => txn.Type == "INCOME" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;

        var expense = await context.FinancialTransactions
            .Where(txn => txn.Type == "EXPENSE" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;

        var transferOut = await context.FinancialTransactions
            .Where(txn => txn.Type == "TRANSFER" && txn.FinancialAccountId == financialAccountId)
            .SumAsync(txn => (decimal?)txn.Amount, cancellationToken) ?? 0m;

        // Incoming transfers count DestinationAmount when set, else Amount, so 100 EUR sent at 4.3
        // adds 430 to the receiving account. The values are summed in memory after loading.
        var destinationAmounts = await context.FinancialTransactions
            .Where(txn =>
                txn.Type == "TRANSFER"
                && txn.DestinationFinancialAccountId == financialAccountId)
            .Select(txn => txn.DestinationAmount ?? txn.Amount)
            .ToListAsync(cancellationToken);
        var transferIn = destinationAmounts.Sum();

        return opening + income - expense - transferOut + transferIn;
    }

    /// <summary>
    /// Returns the id of the most likely existing duplicate of a validated draft, or null.
    /// excludeId keeps a transaction from matching itself during an edit.
    /// </summary>
    public Task<long?> FindDuplicateIdAsync(
        TransactionValidatedDraft draft,
        long excludeId,
        CancellationToken cancellationToken = default)
        => FindDuplicateAsync(draft, excludeId, cancellationToken);

    private async Task<long?> FindDuplicateAsync(
        TransactionValidatedDraft payload,
        long excludeId,
        CancellationToken cancellationToken)
    {
        // Candidates must fall within one day either side, inclusive: a draft dated the 10th
        // considers the 9th through the 11th.
        var date = payload.TransactionDate;
        var windowStart = date.AddDays(-1);
        var windowEnd = date.AddDays(1);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var scoped = FinanceAccountScope.ApplyFinancialTransactions(
            context.FinancialTransactions.AsNoTracking().Where(txn => txn.Id != excludeId),
            _accountContext,
            _userSession);

        var rows = await scoped
            .Where(txn => txn.TransactionDate >= windowStart && txn.TransactionDate <= windowEnd)
            .Select(txn => new
            {
                txn.Id,
                txn.Type,
                txn.Amount,
                txn.TransactionDate,
                AccountId = txn.FinancialAccountId,
                txn.DestinationFinancialAccountId,
                txn.DestinationPortfolioId,
                InvestPortfolioId = txn.DestinationPortfolioId,
                txn.InsuranceId,
                CategoryKind = context.FinancialCategories.Where(category => category.Id == txn.CategoryId).Select(category => category.Kind).FirstOrDefault(),
                txn.Tags,
            })
            .ToListAsync(cancellationToken);

        // A draft whose Tags contain the seen marker, in any case, gets a second portfolio
        // comparison below.
        var seenNr = payload.Tags is not null
            && payload.Tags.Contains("ploutos:seen:", StringComparison.OrdinalIgnoreCase);

        // A row survives only if all of these hold: it has the same type; the amounts differ by
        // less than 0.01 (10.00 vs 10.009 passes, 10.00 vs 10.01 fails); for income or expense its
        // category kind equals the type; and it has the draft's destination account or portfolio
        // whenever the draft names one.
        var candidates = rows.Where(row =>
        {
            if (row.Type != payload.Type) return false;
            if (Math.Abs(row.Amount - payload.Amount) >= 0.01m) return false;
            if (payload.Type is "INCOME" or "EXPENSE" && row.CategoryKind != payload.Type) return false;
            if (payload.DestinationFinancialAccountId is not null
                && row.DestinationFinancialAccountId != payload.DestinationFinancialAccountId)
            {
                return false;
            }

            if (payload.DestinationPortfolioId is not null)
            {
                var matches = row.DestinationPortfolioId == payload.DestinationPortfolioId
                              || row.InvestPortfolioId == payload.DestinationPortfolioId;
                if (!matches && seenNr)
                {
                    matches = row.InvestPortfolioId == payload.DestinationPortfolioId
                              || row.DestinationPortfolioId == payload.DestinationPortfolioId;
                }

                if (!matches) return false;
            }

            return true;
        }).ToList();

        if (candidates.Count == 0)
        {
            return null;
        }

        // Minimal copies carrying only the fields the similarity helpers receive. They are never
        // added to the context.
        var scopedRows = candidates
            .Select(row => new FinancialTransaction
            {
                Id = row.Id,
                Type = row.Type,
                Currency = string.Empty,
                TransactionDate = row.TransactionDate,
                Amount = row.Amount,
                FinancialAccountId = row.AccountId,
                DestinationFinancialAccountId = row.DestinationFinancialAccountId,
                DestinationPortfolioId = row.DestinationPortfolioId,
                Payee = null,
                Description = null,
            })
            .ToList();

        var potentialIds = await FindPotentialDuplicateIdsAsync(context, scopedRows, cancellationToken);

        // Score is the similarity column times 3 for rows flagged as potential duplicates, plus 2
        // for an exact amount, 2 for the same source account and 1 for the same date. An unflagged
        // row matching all three scores 5. OrderByDescending is stable, so ties keep the loaded
        // order, which the query does not fix.
        var bestCandidate = candidates
            .OrderByDescending(row =>
            {
                var column = potentialIds.Contains(row.Id)
                    ? GetSimilarityColumn(row.Id, scopedRows)
                    : 0d;

                var score = column * 3.0;
                if (Math.Abs(row.Amount - payload.Amount) < 0.0001m) score += 2;
                if (row.AccountId == payload.FinancialAccountId) score += 2;
                if (row.TransactionDate == payload.TransactionDate) score += 1;

                return score;
            })
            .FirstOrDefault();

        return bestCandidate?.Id;
    }

    /// <summary>
    /// Flags each row whose CalculateSimilarity score against the whole candidate list is at least
    /// 0.8. Only flagged rows get a similarity column in the ranking.
    /// </summary>
    private static async Task<HashSet<long>> FindPotentialDuplicateIdsAsync(
        BranotoDbContext context,
        List<FinancialTransaction> scopedRows,
        CancellationToken cancellationToken)
    {
        var result = new HashSet<long>();
        foreach (var tx in scopedRows)
        {
            var similarity = CalculateSimilarity(tx, scopedRows);
            if (similarity >= 0.8)
            {
                result.Add(tx.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Throws on pf_account_id unless the account exists within the caller's scope. The same key is
    /// reported when a transfer's destination account is checked.
    /// </summary>
    private async Task AssertPfAccountAsync(int financialAccountId, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var exists = await FinanceAccountScope.ApplyFinancialAccounts(
                context.FinancialAccounts.AsNoTracking(),
                _accountContext,
                _userSession)
            .AnyAsync(account => account.Id == financialAccountId, cancellationToken);
        if (!exists)
        {
            throw new TransactionValidationException("pf_account_id", "Nie znaleziono konta.");
        }
    }

    /// <summary>
    /// Returns the account's currency, or null when no account has that id. ValidateAsync calls it
    /// only after AssertPfAccountAsync has passed for the same id.
    /// </summary>
    private async Task<string?> GetPfAccountCurrencyAsync(int financialAccountId, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.Id == financialAccountId)
            .Select(account => account.Currency)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
