/*
 * Write operations for the investment module: instruments, BUY/SELL transactions, dividends and
 * cash movements. Each public method calls _authorization.RequireEdit first, validates the draft,
 * then opens its own context from _dbContextFactory and either updates the row found by Id or adds
 * a new one. Transaction and dividend writes run inside one database transaction in a fixed order:
 * save the row, sync its cash flow through InvestCashflowSync, save again, refresh the affected
 * portfolios, then commit. If any step throws, the transaction is disposed without commit and
 * rolls back. Cash movements and all deletes also refresh the portfolio, but instrument writes do
 * not.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Pełny cykl życia operacji — instrumenty, transakcje BUY/SELL, dywidendy i gotówka —
/// w instancyjnym BranotoDbContext z org_account_id.
/// </summary>
public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// Creates the instrument when draft.Id is null, otherwise overwrites the existing row. Returns
    /// the list item built from the saved entity, so a new instrument carries its freshly assigned
    /// Id.
    /// </summary>
    public async Task<InvestInstrumentListItem> SaveInstrumentAsync(InvestInstrumentDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();

        // The symbol is validated first and uppercased afterwards, so " pkn " and "PKN" end up
        // stored the same way.
        string symbol = RequireText(draft.Symbol, "symbol", "Symbol jest wymagany.", 20).ToUpperInvariant();
        // A blank or whitespace market falls back to "GPW"; any other value is kept, trimmed.
        string market = string.IsNullOrWhiteSpace(draft.Market) ? "GPW" : draft.Market.Trim();
        string currency = NormalizeCurrency(draft.Currency);
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        InvestInstrument entity;
        if (draft.Id is int id)
        {
            // An unknown Id throws instead of creating a row, so an update can never silently
            // become an insert.
            entity = await context.InvestInstruments.FirstOrDefaultAsync(x => x.Id == id, cancellationToken) ?? throw new InvestValidationException("id", "Instrument nie istnieje.");
            entity.Symbol = symbol;
            entity.Name = NullIfEmpty(draft.Name);
            entity.Market = market;
            entity.Currency = currency;
            // An empty ticker becomes null; a non-empty one is stored in lower case.
            entity.StooqTicker = NullIfEmpty(draft.StooqTicker)?.ToLowerInvariant();
            entity.Active = draft.Active;
            entity.UpdatedAt = now;
        }
        else
        {
            // AssetClass is set to "EQUITY" only here. Updates leave whatever asset class is
            // already stored.
            entity = new()
            {
                Symbol = symbol,
                Name = NullIfEmpty(draft.Name),
                Market = market,
                AssetClass = "EQUITY",
                Currency = currency,
                StooqTicker = NullIfEmpty(draft.StooqTicker)?.ToLowerInvariant(),
                Active = draft.Active,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.InvestInstruments.Add(entity);
        }

        // This save assigns the key of a new instrument, which is why the return value is built
        // after it.
        await context.SaveChangesAsync(cancellationToken);
        return new InvestInstrumentListItem(entity.Id, entity.Symbol, entity.Name, entity.Market, entity.Currency, entity.StooqTicker, entity.Active);
    }

    /// <summary>
    /// Deletes an instrument only if no transaction, dividend or bond event references it.
    /// </summary>
    public async Task DeleteInstrumentAsync(int id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The three checks short-circuit, so a referenced instrument is rejected after the first
        // hit. The referencing rows are never touched.
        bool hasOps = await context.InvestTransactions.AnyAsync(x => x.InstrumentId == id, cancellationToken)
            || await context.InvestDividends.AnyAsync(x => x.InstrumentId == id, cancellationToken)
            || await context.BondEvents.AnyAsync(x => x.InstrumentId == id, cancellationToken);
        if (hasOps)
        {
            throw new InvestValidationException("id", "Instrument jest używany w operacjach.");
        }

        // Reference checks run before the lookup, so an unknown Id with no operations still ends
        // in "does not exist".
        InvestInstrument entity = await context.InvestInstruments.FirstOrDefaultAsync(x => x.Id == id, cancellationToken) ?? throw new InvestValidationException("id", "Instrument nie istnieje.");
        context.InvestInstruments.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Saves a BUY or SELL trade, keeps its cash flow in sync and refreshes the portfolios
    /// involved.
    /// </summary>
    public async Task<InvestTransactionListItem> SaveTransactionAsync(InvestTransactionDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();

        // Trim and upper-casing make " buy " valid as "BUY"; anything else fails the check below.
        string side = draft.Side.Trim().ToUpperInvariant();
        if (side is not ("BUY" or "SELL"))
        {
            throw new InvestValidationException("side", "Strona musi być BUY lub SELL.");
        }

        // Qty and Price must be strictly positive, while Fee may be zero. For example Qty 10,
        // Price 25.50, Fee 0 passes, but Fee -1 is rejected.
        if (draft.Qty <= 0)
        {
            throw new InvestValidationException("qty", "Liczba musi być > 0.");
        }

        if (draft.Price <= 0)
        {
            throw new InvestValidationException("price", "Cena musi być > 0.");
        }

        if (draft.Fee < 0)
        {
            throw new InvestValidationException("fee", "Prowizja nie może być ujemna.");
        }

        long accountId = RequireAccountId();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The target portfolio must exist and its account type must accept equity transactions.
        // Other types are rejected before any row is read or written.
        InvestPortfolio portfolio = await RequirePortfolioAsync(context, draft.PortfolioId, cancellationToken);
        if (!InvestAccountTypes.IsEquityRefreshable(portfolio.AccountType))
        {
            throw new InvestValidationException("portfolio_id", "Ten typ portfela nie obsługuje transakcji.");
        }

        // Only active instruments can be traded. Dividends, by contrast, accept inactive ones.
        InvestInstrument instrument = await context.InvestInstruments
            .FirstOrDefaultAsync(x => x.Id == draft.InstrumentId && x.Active, cancellationToken)
            ?? throw new InvestValidationException("instrument_id", "Instrument nieaktywny lub nie istnieje.");

        // Starts equal to the target portfolio, so for a new trade the second refresh below is
        // skipped.
        int oldPortfolioId = draft.PortfolioId;

        InvestTransaction entity;
        if (draft.Id is long id)
        {
            entity = await context.InvestTransactions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                ?? throw new InvestValidationException("id", "Transakcja nie istnieje.");
            // The stored portfolio is captured before it is overwritten, so that a trade moved
            // elsewhere also refreshes the portfolio it left.
            oldPortfolioId = entity.PortfolioId;
            entity.PortfolioId = draft.PortfolioId;
            entity.InstrumentId = draft.InstrumentId;
            entity.Side = side;
            entity.TradeDate = draft.TradeDate;
            entity.SettlementDate = draft.SettlementDate;
            entity.Qty = draft.Qty;
            entity.Price = draft.Price;
            entity.Fee = draft.Fee;
            // FxRate is not assigned on update, so an edited trade keeps its stored rate. New
            // trades start at 1.
            entity.Currency = NormalizeCurrency(draft.Currency);
            entity.Note = NullIfEmpty(draft.Note);
            entity.UpdatedAt = now;
        }
        else
        {
            entity = new InvestTransaction
            {
                PortfolioId = draft.PortfolioId,
                InstrumentId = draft.InstrumentId,
                Side = side,
                TradeDate = draft.TradeDate,
                SettlementDate = draft.SettlementDate,
                Qty = draft.Qty,
                Price = draft.Price,
                Fee = draft.Fee,
                Currency = NormalizeCurrency(draft.Currency),
                FxRate = 1m,
                Note = NullIfEmpty(draft.Note),
                OrganizationAccountId = accountId,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.InvestTransactions.Add(entity);
        }

        // The row save, the cash-flow sync and the portfolio refreshes share one database
        // transaction, so they commit or roll back together.
        await using IDbContextTransaction tx = await context.Database.BeginTransactionAsync(cancellationToken);
        // The first save gives a new trade its key before the entity is passed to the cash-flow
        // sync. The second save writes whatever the sync added or changed.
        await context.SaveChangesAsync(cancellationToken);
        await InvestCashflowSync.SyncTransactionAsync(context, entity, instrument.Symbol, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        await RefreshByIdAsync(context, draft.PortfolioId, now, cancellationToken);
        // Example: a trade moved from portfolio 3 to portfolio 5 refreshes 5 and then 3. An
        // unchanged portfolio is refreshed only once.
        if (oldPortfolioId != draft.PortfolioId)
        {
            await RefreshByIdAsync(context, oldPortfolioId, now, cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);

        // A null instrument name is returned as an empty string.
        return new InvestTransactionListItem(
            entity.Id, entity.PortfolioId, portfolio.Name, entity.InstrumentId, instrument.Symbol, instrument.Name ?? "",
            entity.Side, entity.TradeDate, entity.Qty, entity.Price, entity.Fee, entity.Currency);
    }

    /// <summary>
    /// Removes a trade together with its automatic cash rows and refreshes its portfolio.
    /// </summary>
    public async Task DeleteTransactionAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        InvestTransaction entity = await context.InvestTransactions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException("id", "Transakcja nie istnieje.");
        // The portfolio id is read before removal so the refresh still knows which portfolio to
        // recompute.
        int portfolioId = entity.PortfolioId;

        await using IDbContextTransaction tx = await context.Database.BeginTransactionAsync(cancellationToken);
        // The automatic rows tied to this trade's account and id are removed in the same
        // transaction, before the trade itself is removed.
        await InvestCashflowSync.DeleteTransactionAutosAsync(context, entity.OrganizationAccountId, entity.Id, cancellationToken);
        context.InvestTransactions.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Saves a dividend the same way as a trade: upsert, cash-flow sync, refresh, all inside one
    /// transaction.
    /// </summary>
    public async Task<InvestDividendListItem> SaveDividendAsync(InvestDividendDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();

        // Validation checks the draft values before the tax-free override below. A negative Tax is
        // therefore rejected even in a wrapper portfolio, where it would be discarded anyway.
        if (draft.Gross < 0 || draft.Tax < 0 || draft.Net < 0)
        {
            throw new InvestValidationException("gross", "Kwoty dywidendy nie mogą być ujemne.");
        }

        long accountId = RequireAccountId();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        InvestPortfolio portfolio = await RequirePortfolioAsync(context, draft.PortfolioId, cancellationToken);
        InvestInstrument instrument = await context.InvestInstruments.FirstOrDefaultAsync(x => x.Id == draft.InstrumentId, cancellationToken)
            ?? throw new InvestValidationException("instrument_id", "Instrument nie istnieje.");

        decimal tax = draft.Tax;
        decimal net = draft.Net;
        // Example: Gross 100, Tax 19, Net 81 in a tax-free wrapper is stored as Tax 0, Net 100.
        // Outside a wrapper the draft values are kept as they are.
        if (InvestAccountTypes.IsTaxFreeWrapper(portfolio.AccountType))
        {
            // w portfelu z ochroną podatkową dywidenda jest bez podatku: tax=0, net=gross
            tax = 0m;
            net = draft.Gross;
        }

        // Same logic as for trades: the old portfolio is refreshed only when an existing dividend
        // changes portfolio.
        int oldPortfolioId = draft.PortfolioId;

        InvestDividend entity;
        if (draft.Id is long id)
        {
            entity = await context.InvestDividends.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                ?? throw new InvestValidationException("id", "Dywidenda nie istnieje.");
            oldPortfolioId = entity.PortfolioId;
            entity.PortfolioId = draft.PortfolioId;
            entity.InstrumentId = draft.InstrumentId;
            entity.PayDate = draft.PayDate;
            entity.Qty = draft.Qty;
            entity.Gross = draft.Gross;
            entity.Tax = tax;
            entity.Net = net;
            entity.Currency = NormalizeCurrency(draft.Currency);
            // Unlike trade updates, a dividend update resets FxRate to 1.
            entity.FxRate = 1m;
            entity.Note = NullIfEmpty(draft.Note);
            entity.UpdatedAt = now;
        }
        else
        {
            entity = new InvestDividend
            {
                PortfolioId = draft.PortfolioId,
                InstrumentId = draft.InstrumentId,
                PayDate = draft.PayDate,
                Qty = draft.Qty,
                Gross = draft.Gross,
                Tax = tax,
                Net = net,
                Currency = NormalizeCurrency(draft.Currency),
                FxRate = 1m,
                Note = NullIfEmpty(draft.Note),
                OrganizationAccountId = accountId,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.InvestDividends.Add(entity);
        }

        await using IDbContextTransaction tx = await context.Database.BeginTransactionAsync(cancellationToken);
        // Saving before InvestCashflowSync.SyncDividendAsync gives a new dividend its key. The
        // following save persists the sync's changes.
        await context.SaveChangesAsync(cancellationToken);
        await InvestCashflowSync.SyncDividendAsync(context, entity, instrument.Symbol, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, draft.PortfolioId, now, cancellationToken);
        if (oldPortfolioId != draft.PortfolioId)
        {
            await RefreshByIdAsync(context, oldPortfolioId, now, cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);

        return new InvestDividendListItem(
            entity.Id, entity.PortfolioId, portfolio.Name, entity.InstrumentId, instrument.Symbol, instrument.Name ?? "",
            entity.PayDate, entity.Gross, entity.Tax, entity.Net, entity.Currency);
    }

    /// <summary>
    /// Removes a dividend with its automatic cash rows, then refreshes the portfolio, all inside
    /// one transaction.
    /// </summary>
    public async Task DeleteDividendAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        InvestDividend entity = await context.InvestDividends.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException("id", "Dywidenda nie istnieje.");
        int portfolioId = entity.PortfolioId;

        await using IDbContextTransaction tx = await context.Database.BeginTransactionAsync(cancellationToken);
        await InvestCashflowSync.DeleteDividendAutosAsync(context, entity.OrganizationAccountId, entity.Id, cancellationToken);
        context.InvestDividends.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Always inserts a new cash movement; there is no update path. It refreshes the portfolio
    /// after saving, without an explicit database transaction.
    /// </summary>
    public async Task<InvestCashListItem> SaveCashAsync(InvestCashDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();

        string type = draft.MovementType.Trim().ToUpperInvariant();
        // The type is trimmed and uppercased before the membership check, so "deposit" is accepted
        // as "DEPOSIT".
        if (!InvestCashTypes.All.Contains(type))
        {
            throw new InvestValidationException("movement_type", "Typ ruchu: DEPOSIT / WITHDRAW / ADJUST.");
        }

        // ADJUST may be negative but not zero, while other types must be positive. For example
        // ADJUST -50 passes, but WITHDRAW -50 and ADJUST 0 are rejected.
        if (type == "ADJUST")
        {
            if (draft.Amount == 0)
            {
                throw new InvestValidationException("amount", "Kwota korekty nie może być zerowa.");
            }
        }
        else if (draft.Amount <= 0)
        {
            throw new InvestValidationException("amount", "Kwota musi być > 0.");
        }

        long accountId = RequireAccountId();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        InvestPortfolio portfolio = await RequirePortfolioAsync(context, draft.PortfolioId, cancellationToken);

        // Only deposits are checked against the tax-wrapper limit. If the check throws, nothing
        // has been added to the context yet.
        if (type == "DEPOSIT")
        {
            await _taxWrapperService.AssertDepositWithinLimitAsync(draft.PortfolioId, draft.MovementDate, draft.Amount, cancellationToken);
        }

        InvestCashMovement entity = new()
        {
            PortfolioId = draft.PortfolioId,
            MovementDate = draft.MovementDate,
            MovementType = type,
            Amount = draft.Amount,
            Currency = NormalizeCurrency(draft.Currency),
            FxRate = 1m,
            Note = NullIfEmpty(draft.Note),
            OrganizationAccountId = accountId,
            CreatedAt = now,
        };
        context.InvestCashMovements.Add(entity);
        // Saved before the refresh so that the recomputation sees the new movement.
        await context.SaveChangesAsync(cancellationToken);

        await RefreshByIdAsync(context, draft.PortfolioId, now, cancellationToken);

        return new InvestCashListItem(
            entity.Id, entity.PortfolioId, portfolio.Name, entity.MovementDate, entity.MovementType, entity.Amount, entity.Currency, entity.Note, false);
    }

    /// <summary>
    /// Deletes a manual cash movement and refreshes its portfolio.
    /// </summary>
    public async Task DeleteCashAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        DateTime now = Now();

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        InvestCashMovement entity = await context.InvestCashMovements.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException("id", "Ruch gotówki nie istnieje.");

        // Notes starting with "AUTO:" (case-sensitive ordinal match) mark automatic rows, which
        // can't be deleted here. A lowercase "auto:" prefix does not match and is deletable.
        if (entity.Note is not null && entity.Note.StartsWith("AUTO:", StringComparison.Ordinal))
        {
            throw new InvestValidationException("id", "Nie można usuwać automatycznych ruchów AUTO:.");
        }

        // Read before removal, because the refresh needs the portfolio after the entity has been
        // removed.
        int portfolioId = entity.PortfolioId;
        context.InvestCashMovements.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
    }
}
