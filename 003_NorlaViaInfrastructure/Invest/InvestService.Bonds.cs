/*
 * Write and read operations for manual portfolio valuations, bond events and bond imports, plus
 * price and bond-interest refreshes and timeseries queries. Every method that changes data first
 * calls _authorization.RequireEdit and opens its own short-lived context from the factory. Where
 * it changes rows itself, it saves them before recomputing derived data through
 * PortfolioMetricsEngine, BondPositionEngine or RefreshByIdAsync, so the refresh runs after the
 * change is stored. Read methods call EnsureSession instead, and bond views first pass through
 * RequireBondPortfolioAsync, which rejects portfolios of a non-bond type. Manually entered bond
 * events carry a SHA-256 row hash from ManualRowHash, and events that came from an import batch
 * cannot be edited or deleted here.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// Upserts one manual valuation per portfolio and month. With an Id it edits that row and may
    /// move it to another month. Without an Id it overwrites the row already stored for that month,
    /// or inserts a new one. Only portfolios whose account type passes IsManualValuation are
    /// accepted.
    /// </summary>
    public async Task<InvestValuationListItem> SaveValuationAsync(InvestValuationDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        // A null month becomes empty and then fails the pattern below. Surrounding spaces are
        // dropped before the check.
        var ym = (draft.YearMonth ?? "").Trim();
        // The pattern checks digit shape: four digits, a dash and two digits, so a month written
        // with a single digit is rejected.
        if (!Regex.IsMatch(ym, @"^\d{4}-\d{2}$"))
            throw new InvestValidationException("year_month", "Format miesiąca: YYYY-MM.");
        // Zero is accepted; only negative amounts are refused.
        if (draft.ValueAmount < 0m)
            throw new InvestValidationException("value_amount", "Wartość nie może być ujemna.");

        var accountId = RequireAccountId();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The resolved portfolio's name is reused in the returned list item, and its type decides
        // whether manual valuations are allowed.
        var portfolio = await RequirePortfolioAsync(context, draft.PortfolioId, cancellationToken);
        if (!InvestAccountTypes.IsManualValuation(portfolio.AccountType))
            throw new InvestValidationException("portfolio_id", "Wyceny ręczne tylko dla PPK/OFE.");

        // Jedna wycena na portfel+miesiąc. Edytuj istniejący wiersz zamiast dodawać duplikat.
        var existingForMonth = await context.PortfolioValuations.FirstOrDefaultAsync(
            x => x.PortfolioId == draft.PortfolioId && x.YearMonth == ym, cancellationToken);

        PortfolioValuation entity;
        if (draft.Id is int id)
        {
            var byId = await context.PortfolioValuations.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            entity = byId ?? throw new InvestValidationException("id", "Wycena nie istnieje.");
            // Editing may change the month, so a row already found for the target month must be
            // this same row; otherwise two valuations would share one portfolio and month.
            if (existingForMonth is not null && existingForMonth.Id != entity.Id)
                throw new InvestValidationException("year_month", "Wycena dla tego miesiąca już istnieje.");
            entity.YearMonth = ym;
            // decimal.Round with no mode rounds half to even: 10.125 becomes 10.12 and 10.135
            // becomes 10.14.
            entity.ValueAmount = decimal.Round(draft.ValueAmount, 2);
            entity.Note = NullIfEmpty(draft.Note);
            entity.UpdatedAt = now;
        }
        else if (existingForMonth is not null)
        {
            // No Id, but the month is already taken: the stored row is updated in place, keeping
            // its month, so no duplicate is created.
            entity = existingForMonth;
            entity.ValueAmount = decimal.Round(draft.ValueAmount, 2);
            entity.Note = NullIfEmpty(draft.Note);
            entity.UpdatedAt = now;
        }
        else
        {
            // New rows take the current account as owner and use one timestamp for both creation
            // and update.
            entity = new PortfolioValuation
            {
                OrganizationAccountId = accountId,
                PortfolioId = draft.PortfolioId,
                YearMonth = ym,
                ValueAmount = decimal.Round(draft.ValueAmount, 2),
                Note = NullIfEmpty(draft.Note),
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.PortfolioValuations.Add(entity);
        }

        // Saved before the metrics refresh so the valuation is stored when metrics are recomputed.
        // For an inserted row this also fills entity.Id, which the return value uses.
        await context.SaveChangesAsync(cancellationToken);
        await PortfolioMetricsEngine.RefreshPortfolioAsync(context, portfolio, now, cancellationToken);
        return new InvestValuationListItem(entity.Id, entity.PortfolioId, portfolio.Name, entity.YearMonth, entity.ValueAmount, entity.Note);
    }

    /// <summary>
    /// Removes one valuation and refreshes the portfolio it belonged to. An unknown id raises a
    /// validation error.
    /// </summary>
    public async Task DeleteValuationAsync(int id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.PortfolioValuations.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException("id", "Wycena nie istnieje.");
        // The portfolio id is copied before Remove so it is still at hand for the refresh after
        // the row is deleted.
        var portfolioId = row.PortfolioId;
        context.PortfolioValuations.Remove(row);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
    }

    /// <summary>
    /// Imports prices with strongRefresh set, then recomputes metrics for the given portfolio. When
    /// portfolioId is null, it instead recomputes every loaded portfolio whose type passes
    /// IsEquityRefreshable. The import result is returned as produced.
    /// </summary>
    public async Task<InvestPriceRefreshResult> RefreshPricesAsync(int? portfolioId, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await _priceImport.ImportAsync(context, portfolioId, strongRefresh: true, cancellationToken);

        if (portfolioId is int pidSingle)
            await RefreshByIdAsync(context, pidSingle, now, cancellationToken);
        else
        {
            // All portfolios are loaded, and the type filter then runs in memory.
            var all = await context.InvestPortfolios.ToListAsync(cancellationToken);
            foreach (var p in all.Where(p => InvestAccountTypes.IsEquityRefreshable(p.AccountType)))
                await PortfolioMetricsEngine.RefreshPortfolioAsync(context, p, now, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Imports bond interest for the current account, then upserts bond metrics for the target
    /// portfolio. When portfolioId is null it does so for all bond portfolios of the account.
    /// </summary>
    public async Task<InvestBondInterestRefreshResult> RefreshBondInterestAsync(int? portfolioId, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var accountId = RequireAccountId();
        var result = await _bondInterestImport.ImportAsync(context, accountId, portfolioId, cancellationToken);

        if (portfolioId is int pid)
        {
            var p = await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == pid, cancellationToken);
            // An unknown id, or a type other than OBLIGACJE (ignoring case), gets no metrics
            // upsert, but the import result is still returned.
            if (p is not null && string.Equals(p.AccountType, "OBLIGACJE", StringComparison.OrdinalIgnoreCase))
            {
                await BondPositionEngine.UpsertBondMetricsAsync(context, p, now, cancellationToken);
                await context.SaveChangesAsync(cancellationToken);
            }
        }
        else
        {
            // The account filter runs in the query; the IsBondPortfolio test runs in memory after
            // loading.
            var bonds = (await context.InvestPortfolios.Where(x => x.OrganizationAccountId == accountId).ToListAsync(cancellationToken))
                .Where(p => InvestAccountTypes.IsBondPortfolio(p.AccountType)).ToList();
            foreach (var p in bonds)
                await BondPositionEngine.UpsertBondMetricsAsync(context, p, now, cancellationToken);
            // A single SaveChangesAsync after the loop commits the changes left by all upserts in
            // one call.
            await context.SaveChangesAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Recomputes derived data for one portfolio on demand, using the current time.
    /// </summary>
    public async Task RefreshMetricsAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, Now(), cancellationToken);
    }

    /// <summary>
    /// Read-only: needs a session, not edit rights. Throws when the portfolio is missing or not a
    /// bond portfolio.
    /// </summary>
    public async Task<IReadOnlyList<BondPositionRow>> ListBondPositionsAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireBondPortfolioAsync(context, portfolioId, cancellationToken);
        return await BondPositionEngine.ListForPortfolioAsync(context, portfolioId, cancellationToken);
    }

    /// <summary>
    /// Creates or edits a manually entered bond event after validating portfolio, instrument, type
    /// and status. After saving it refreshes the target portfolio, and also the previous one when
    /// an edit moved the event.
    /// </summary>
    public async Task<BondEventListItem> SaveBondEventAsync(BondEventDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var accountId = RequireAccountId();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolio = await RequireBondPortfolioAsync(context, draft.PortfolioId, cancellationToken);
        // Only an active instrument with a non-empty BondCode qualifies; any other id is reported
        // as a missing bond instrument.
        var instrument = await context.InvestInstruments.FirstOrDefaultAsync(
            x => x.Id == draft.InstrumentId && x.Active && x.BondCode != null && x.BondCode != "", cancellationToken)
            ?? throw new InvestValidationException("instrument_id", "Wymagany instrument obligacji.");
        // Trimmed and upper-cased first, so input differing only in case or surrounding spaces
        // passes. ORDER_BUY is accepted in addition to BondEventTypes.All.
        var type = draft.NormalizedType.Trim().ToUpperInvariant();
        if (!BondEventTypes.All.Contains(type) && type != "ORDER_BUY")
            throw new InvestValidationException("normalized_type", "Nieprawidłowy typ zdarzenia.");
        // A blank status defaults to REALIZED; any other value is upper-cased and must be listed
        // in BondEventStatuses.All.
        var status = string.IsNullOrWhiteSpace(draft.Status) ? "REALIZED" : draft.Status.Trim().ToUpperInvariant();
        if (!BondEventStatuses.All.Contains(status))
            throw new InvestValidationException("status", "Nieprawidłowy status.");

        BondEvent entity;
        // Starts equal to the target so a new event triggers a single refresh. On edit it takes
        // the stored portfolio id before that id is overwritten.
        var previousPortfolioId = draft.PortfolioId;
        if (draft.Id is long id)
        {
            var existing = await context.BondEvents.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            entity = existing ?? throw new InvestValidationException("id", "Zdarzenie nie istnieje.");
            // Rows carrying an ImportBatchId belong to an import and change only by importing
            // again.
            if (entity.ImportBatchId is not null)
                throw new InvestValidationException("id", "Zdarzenia z importu można edytować tylko przez ponowny import.");
            previousPortfolioId = entity.PortfolioId;
            entity.PortfolioId = draft.PortfolioId;
            entity.InstrumentId = draft.InstrumentId;
            entity.EventDate = draft.EventDate;
            entity.NormalizedType = type;
            // RawType takes the type's label, falling back to the type code itself when Labels has
            // no entry, e.g. for ORDER_BUY if it is absent there.
            entity.RawType = BondEventTypes.Labels.GetValueOrDefault(type, type);
            entity.Status = status;
            entity.Qty = draft.Qty;
            entity.Amount = draft.Amount;
            entity.Currency = NormalizeCurrency(draft.Currency);
            entity.Note = NullIfEmpty(draft.Note);
            // Recomputed after every field is set, because ManualRowHash reads them from the
            // entity.
            entity.SourceRowHash = ManualRowHash(entity);
            entity.UpdatedAt = now;
        }
        else
        {
            // New manual events have no import batch and an FX rate of 1.
            entity = new BondEvent
            {
                OrganizationAccountId = accountId,
                ImportBatchId = null,
                PortfolioId = draft.PortfolioId,
                InstrumentId = draft.InstrumentId,
                EventDate = draft.EventDate,
                NormalizedType = type,
                RawType = BondEventTypes.Labels.GetValueOrDefault(type, type),
                Status = status,
                Qty = draft.Qty,
                Amount = draft.Amount,
                Currency = NormalizeCurrency(draft.Currency),
                FxRate = 1m,
                Note = NullIfEmpty(draft.Note),
                SourceRowHash = "pending",
                CreatedAt = now,
                UpdatedAt = now,
            };
            // Computed only after the initializer, since ManualRowHash reads the entity's
            // populated fields.
            entity.SourceRowHash = ManualRowHash(entity);
            context.BondEvents.Add(entity);
        }

        // Saved before refreshing so the refreshes see the stored event. For inserts this also
        // assigns entity.Id.
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, draft.PortfolioId, now, cancellationToken);
        if (previousPortfolioId != draft.PortfolioId)
            await RefreshByIdAsync(context, previousPortfolioId, now, cancellationToken);
        // Uses an empty code when BondCode is null, and the type label with the same fallback as
        // RawType. The final flag is false.
        return new BondEventListItem(entity.Id, entity.PortfolioId, portfolio.Name, entity.InstrumentId,
            instrument.BondCode ?? "", instrument.BondSeries, entity.EventDate, entity.NormalizedType,
            BondEventTypes.Labels.GetValueOrDefault(entity.NormalizedType, entity.NormalizedType),
            entity.Status, entity.Qty, entity.Amount, entity.Currency, entity.Note, false);
    }

    /// <summary>
    /// Deletes a manual bond event and refreshes its portfolio. Imported events are refused, and
    /// unknown ids raise a validation error.
    /// </summary>
    public async Task DeleteBondEventAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.BondEvents.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException("id", "Zdarzenie nie istnieje.");
        if (row.ImportBatchId is not null)
            throw new InvestValidationException("id", "Zdarzenia z importu można usunąć tylko przez ponowny import.");
        var portfolioId = row.PortfolioId;
        context.BondEvents.Remove(row);
        await context.SaveChangesAsync(cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
    }

    /// <summary>
    /// Hands the file to BondImportEngine for the current account, then refreshes the portfolio
    /// once the import returns.
    /// </summary>
    public async Task<BondImportResult> ImportBondBosAsync(int portfolioId, string filePath, string originalFileName, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var accountId = RequireAccountId();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await BondImportEngine.ImportFileAsync(context, accountId, portfolioId, filePath, originalFileName, now, cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
        return result;
    }

    /// <summary>
    /// Resets the bond portfolio through BondImportEngine, then refreshes its derived data.
    /// </summary>
    public async Task<BondResetResult> ResetBondPortfolioAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var accountId = RequireAccountId();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await BondImportEngine.ResetPortfolioAsync(context, accountId, portfolioId, cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
        return result;
    }

    /// <summary>
    /// instrumentIds is passed to BondImportEngine as given, including null, and the portfolio is
    /// refreshed afterwards.
    /// </summary>
    public async Task<BondInstrumentsDeleteResult> DeleteBondInstrumentsAsync(int portfolioId, IReadOnlyList<int>? instrumentIds = null, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var accountId = RequireAccountId();
        var now = Now();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await BondImportEngine.DeleteInstrumentsAsync(context, accountId, portfolioId, instrumentIds, cancellationToken);
        await RefreshByIdAsync(context, portfolioId, now, cancellationToken);
        return result;
    }

    /// <summary>
    /// Read-only KPI query behind the session and bond-portfolio checks.
    /// </summary>
    public async Task<BondKpiResult> GetBondKpiAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireBondPortfolioAsync(context, portfolioId, cancellationToken);
        return await BondKpiEngine.ForPortfolioAsync(context, portfolioId, cancellationToken);
    }

    /// <summary>
    /// range is passed on as text. today is the UTC date, so around midnight it can differ from the
    /// local date.
    /// </summary>
    public async Task<InvestTimeseriesResult> GetTimeseriesAsync(int portfolioId, string range = "365", CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolio = await context.InvestPortfolios.AsNoTracking().FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken)
            ?? throw new InvestValidationException("portfolio_id", "Portfel nie został znaleziony.");
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
        return await PortfolioTimeseriesEngine.ForPortfolioAsync(context, portfolio, range, today, cancellationToken);
    }

    /// <summary>
    /// Account-wide timeseries: the FX converter is handed to the engine, and no portfolio check
    /// applies.
    /// </summary>
    public async Task<InvestAccountTimeseriesResult> GetAccountTimeseriesAsync(string range = "365", CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
        return await PortfolioTimeseriesEngine.ForAccountAsync(context, _fxConverter, range, today, cancellationToken);
    }

    /// <summary>
    /// Joins portfolio, date in invariant yyyy-MM-dd, type, instrument, quantity (null as 0),
    /// amount, status and the literal manual with '|'. Note, currency and Id are not included, so
    /// events equal in the included fields hash alike, and a null quantity hashes like 0.
    /// </summary>
    private static string ManualRowHash(BondEvent entity)
    {
        var raw = string.Join('|', entity.PortfolioId, entity.EventDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            entity.NormalizedType, entity.InstrumentId, entity.Qty ?? 0m, entity.Amount, entity.Status, "manual");
        // SHA-256 of the UTF-8 bytes, written as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// Loads a portfolio by id and requires a bond account type. A missing id and a wrong type
    /// raise different validation messages.
    /// </summary>
    private static async Task<InvestPortfolio> RequireBondPortfolioAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        var p = await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken)
            ?? throw new InvestValidationException("portfolio_id", "Portfel nie istnieje.");
        if (!InvestAccountTypes.IsBondPortfolio(p.AccountType))
            throw new InvestValidationException("portfolio_id", "Wymagany portfel typu OBLIGACJE.");
        return p;
    }
}
