/*
 * Holds the injected dependencies of the partial InvestService class and implements schema
 * probing, the overview summary, portfolio listing and detail, and portfolio create, update and
 * delete. Methods that read or write open their own context from the factory and dispose it at the
 * end, so no tracked state carries between calls. Overview and list apply one valuation rule:
 * manual-valuation portfolios are valued from their latest valuation or their initial amount,
 * others from their stored metrics row, and portfolios whose canonical type is OFE are left out.
 * Deleting refuses portfolios with transactions, dividends or cash movements, then removes
 * dependent rows inside one database transaction.
 */
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// EF Core implementation of <see cref="IInvestService"/>. Queries/commands run in short-lived
/// per-method <see cref="BranotoDbContext"/> instances from <see cref="IDbContextFactory{TContext}"/>.
/// </summary>
public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// Methods that touch the database create and dispose their own context from this factory
    /// instead of sharing one.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountScope _accountScope;
    private readonly IUserSession _userSession;
    private readonly TimeProvider _timeProvider;
    private readonly IPortfolioTaxWrapperService _taxWrapperService;
    private readonly IAuthorizationService _authorization;
    private readonly PriceImportService _priceImport;
    private readonly BondInterestImportService _bondInterestImport;
    private readonly TransactionFxConverter _fxConverter;

    public InvestService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IUserSession userSession,
        TimeProvider timeProvider,
        IHttpClientFactory httpClientFactory,
        PriceImportService priceImport,
        IPortfolioTaxWrapperService taxWrapperService,
        IAuthorizationService authorization,
        TransactionFxConverter fxConverter)
    {
        _dbContextFactory = dbContextFactory;
        _accountScope = accountScope;
        _userSession = userSession;
        _timeProvider = timeProvider;
        _taxWrapperService = taxWrapperService;
        _authorization = authorization;
        _priceImport = priceImport;
        _fxConverter = fxConverter;
        // httpClientFactory is not stored; its only use is to build BondInterestImportService with
        // the same clock.
        _bondInterestImport = new BondInterestImportService(httpClientFactory, _timeProvider);
    }

    /// <summary>
    /// Probes four tables with a one-row count. Any exception in the probes returns false,
    /// including cancellation. A failure while creating the context happens before the try and is
    /// thrown.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            await context.InvestPortfolios.AsNoTracking().Take(1).CountAsync(cancellationToken);
            await context.InvestInstruments.AsNoTracking().Take(1).CountAsync(cancellationToken);
            await context.InvestTransactions.AsNoTracking().Take(1).CountAsync(cancellationToken);
            await context.PortfolioMetrics.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            // Table missing or unreadable.
            return false;
        }
    }

    /// <summary>
    /// Sums NAV, cash and P/L across the counted portfolios, and counts portfolios, refreshable
    /// ones, instruments and open positions.
    /// </summary>
    public async Task<InvestOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await EnsureSchemaAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var portfolios = await context.InvestPortfolios.AsNoTracking().ToListAsync(cancellationToken);
        var metrics = await context.PortfolioMetrics.AsNoTracking().ToListAsync(cancellationToken);
        // Expects at most one metrics row per portfolio; ToDictionary throws on a duplicate
        // PortfolioId.
        var metricsMap = metrics.ToDictionary(x => x.PortfolioId);

        // Instrument and open-position counts are not filtered by portfolio type, so they include
        // rows the loop below skips.
        var instruments = await context.InvestInstruments.AsNoTracking().CountAsync(cancellationToken);
        var openPositions = await context.PortfolioPositionSnapshots.AsNoTracking()
            .CountAsync(x => x.Quantity > 0, cancellationToken);

        var manualIds = portfolios
            .Where(p => InvestAccountTypes.IsManualValuation(p.AccountType))
            .Select(p => p.Id)
            .ToList();
        // Maps manual portfolio ids to their latest valuation; a missing key means no valuation
        // exists yet.
        var latestValuations = await LoadLatestManualValuationsAsync(context, manualIds, cancellationToken);

        decimal nav = 0m, cash = 0m, pl = 0m;
        var totalCount = 0;
        var refreshableCount = 0;

        foreach (var p in portfolios)
        {
            // OFE reliktowe pomijamy — Overview pokazuje spójny zestaw równoległy do list.
            if (string.Equals(InvestAccountTypes.Canonical(p.AccountType), "OFE", StringComparison.Ordinal))
            {
                continue;
            }

            // Counted even when it has no metrics row and so adds nothing to the sums.
            totalCount++;
            if (InvestAccountTypes.IsEquityRefreshable(p.AccountType))
            {
                refreshableCount++;
            }

            if (InvestAccountTypes.IsManualValuation(p.AccountType))
            {
                // Nie zalicza nakładów do P/L (brak prywatnego PCAP) — P/L = ostatnia wycena − nakłady.
                var contributed = p.InitialValueAmount ?? 0m;
                // Example: contributed 1000 with a latest valuation of 1150 adds 1150 to NAV and
                // 150 to P/L. With no valuation, NAV gets 1000 and P/L gets 0. Cash is never
                // changed for manual portfolios.
                var value = latestValuations.TryGetValue(p.Id, out var v) ? v : contributed;
                nav += value;
                pl += value - contributed;
                continue;
            }

            // A non-manual portfolio without a metrics row is skipped for the sums.
            if (!metricsMap.TryGetValue(p.Id, out var m))
            {
                continue;
            }

            nav += m.NavValue;
            cash += m.CashBalance;
            pl += m.TotalPl;
        }

        // Totals are rounded once here, not per portfolio.
        return new InvestOverview(new InvestSummary(
            totalCount, refreshableCount, Round(nav), Round(cash), Round(pl), instruments, openPositions));
    }

    /// <summary>
    /// Combines the static type lists with the current portfolio and instrument lists. Each list
    /// call opens its own context, and the portfolio list already excludes OFE.
    /// </summary>
    public async Task<InvestFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        var portfolios = await ListPortfoliosAsync(cancellationToken);
        var instruments = await ListInstrumentsAsync(cancellationToken);
        // Portfolio/Instrument reuse source-data list shapes; no bespoke options DTO.
        return new InvestFormOptions(
            InvestAccountTypes.All,
            InvestTxnSides.All,
            InvestCashTypes.All,
            portfolios,
            instruments);
    }

    /// <summary>
    /// Lists portfolios newest first, skipping those whose canonical type is OFE. Values come from
    /// manual valuations or stored metrics.
    /// </summary>
    public async Task<IReadOnlyList<InvestPortfolioListItem>> ListPortfoliosAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var portfolios = await context.InvestPortfolios.AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
        var metrics = await context.PortfolioMetrics.AsNoTracking().ToListAsync(cancellationToken);

        var metricsMap = metrics.ToDictionary(x => x.PortfolioId);

        var manualIds = portfolios
            .Where(p => InvestAccountTypes.IsManualValuation(p.AccountType))
            .Select(p => p.Id)
            .ToList();
        var latestValuations = await LoadLatestManualValuationsAsync(context, manualIds, cancellationToken);

        var result = new List<InvestPortfolioListItem>();
        foreach (var p in portfolios)
        {
            // The canonical form drives the OFE check, the label and the editability flag below.
            var canonical = InvestAccountTypes.Canonical(p.AccountType);
            // OFE reliktowe — nie pojawiają się w UI (nienaliczane i niesynchronizowane).
            if (string.Equals(canonical, "OFE", StringComparison.Ordinal))
            {
                continue;
            }

            var canRefresh = InvestAccountTypes.IsEquityRefreshable(p.AccountType);
            // Equity editing is allowed when the canonical type is in EquityEditable, compared
            // ordinally.
            var canEditEquity = InvestAccountTypes.EquityEditable.Contains(canonical, StringComparer.Ordinal);
            if (InvestAccountTypes.IsManualValuation(p.AccountType))
            {
                // Portfel ręczny: gotówka 0, wartość = ostatnia wycena (bez wyceny — nakłady), P/L = wycena − nakłady.
                var contributed = p.InitialValueAmount ?? 0m;
                var value = latestValuations.TryGetValue(p.Id, out var v) ? v : contributed;
                // Manual row: NAV and positions value both equal the valuation, cash is 0, and
                // only P/L is rounded. The manual flag is true and the bond flag false.
                result.Add(new InvestPortfolioListItem(
                    p.Id, p.Name, canonical, TypeLabel(canonical), p.BaseCurrency,
                    value, 0m, value, Round(value - contributed),
                    canRefresh, canEditEquity, true, false));
                continue;
            }

            // m stays null when no metrics row exists, which turns every amount below into 0.
            metricsMap.TryGetValue(p.Id, out var m);
            // COALESCE(nav,0): sync może utworzyć metryki sesyjnie przed pierwszą wyceną.
            result.Add(new InvestPortfolioListItem(
                p.Id,
                p.Name,
                canonical,
                TypeLabel(canonical),
                p.BaseCurrency,
                m?.NavValue ?? 0m,
                Round(m?.CashBalance ?? 0m),
                m?.PositionsValue ?? 0m,
                Round(m?.TotalPl ?? 0m),
                canRefresh,
                canEditEquity,
                false,
                InvestAccountTypes.IsBondPortfolio(canonical)));
        }

        return result;
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public async Task<InvestPortfolioDetail?> GetPortfolioAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.InvestPortfolios.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        return entity == null ? null : await ToDetailAsync(context, entity, cancellationToken);
    }

    /// <summary>
    /// Returns an empty list for an unknown portfolio or one whose type fails IsEquityRefreshable;
    /// otherwise it delegates to GetOpenPerformanceAsync.
    /// </summary>
    public async Task<IReadOnlyList<InvestPerformanceRow>> ListPortfolioPerformanceAsync(
        int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await EnsureSchemaAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var entity = await context.InvestPortfolios.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken);
        if (entity == null)
        {
            return Array.Empty<InvestPerformanceRow>();
        }

        // Rentowność liczona per instrument tylko dla portfeli giełdowych (zakładka Rentowność).
        if (!InvestAccountTypes.IsEquityRefreshable(entity.AccountType))
        {
            return Array.Empty<InvestPerformanceRow>();
        }

        return await GetOpenPerformanceAsync(portfolioId, cancellationToken);
    }

    public async Task<InvestPortfolioDetail> SavePortfolioAsync(
        InvestPortfolioDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        var name = RequireText(draft.Name, "name", "Nazwa portfela jest wymagana.", 80);
        // A blank type defaults to BROKER before canonicalization.
        var accountType = InvestAccountTypes.Canonical(string.IsNullOrWhiteSpace(draft.AccountType)
            ? "BROKER"
            : draft.AccountType);
        // If the canonical form is neither in All nor OBLIGACJE, the trimmed raw input is matched
        // case-insensitively against All. A match takes the spelling from All. Without a match the
        // type is kept only if IsBondPortfolio passes for the canonical form.
        if (!InvestAccountTypes.All.Contains(accountType, StringComparer.OrdinalIgnoreCase)
            && !string.Equals(accountType, "OBLIGACJE", StringComparison.OrdinalIgnoreCase))
        {
            // Backward compatibility: older direct callers may still send BROKER/IKE/OFE/PPK
            // instead of the display type expected by the UI.
            var legacy = InvestAccountTypes.All.FirstOrDefault(t =>
                string.Equals(t, draft.AccountType.Trim(), StringComparison.OrdinalIgnoreCase));
            if (legacy == null && !InvestAccountTypes.IsBondPortfolio(accountType))
            {
                throw new InvestValidationException("account_type", "Nieobsługiwany typ portfela.");
            }

            accountType = legacy ?? accountType;
        }

        var currency = NormalizeCurrency(draft.BaseCurrency);
        var initial = draft.InitialValueAmount;
        var initialDate = draft.InitialValueDate;
        // Example: an initial amount of 0 or -5 clears both amount and date, so this method never
        // stores a date without a positive amount.
        if (initial == null || initial <= 0m)
        {
            initial = null;
            initialDate = null;
        }
        var accountId = RequireAccountId();    // owning org/account for portfolio rows
        var userId = RequireUserId();
        var now = Now();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        InvestPortfolio entity;
        // Edits leave UserId and OrganizationAccountId as stored; only new portfolios receive
        // them.
        if (draft.Id is int id)
        {
            entity = await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                ?? throw new InvestValidationException("id", "Portfel nie istnieje.");
            entity.Name = name;
            entity.AccountType = accountType;
            entity.BaseCurrency = currency;
            entity.BrokerName = NullIfEmpty(draft.BrokerName);
            entity.Note = NullIfEmpty(draft.Note);
            entity.InitialValueAmount = initial;
            entity.InitialValueDate = initialDate;
            entity.UpdatedAt = now;
        }
        else
        {
            entity = new InvestPortfolio
            {
                UserId = userId,
                OrganizationAccountId = accountId,
                Name = name,
                AccountType = accountType,
                BaseCurrency = currency,
                BrokerName = NullIfEmpty(draft.BrokerName),
                Note = NullIfEmpty(draft.Note),
                InitialValueAmount = initial,
                InitialValueDate = initialDate,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.InvestPortfolios.Add(entity);
        }

        // Recompute the portfolio's current metrics from its own positions + cash (not the old instrument-keyed views).
        await context.SaveChangesAsync(cancellationToken);
        // Runs after SaveChangesAsync so a new portfolio already has its generated Id when metrics
        // are computed.
        await PortfolioMetricsEngine.RefreshPortfolioAsync(context, entity, now, cancellationToken);
        return await ToDetailAsync(context, entity, cancellationToken);
    }

    public async Task DeletePortfolioAsync(int id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            ?? throw new InvestValidationException(nameof(id), "Portfel nie istnieje.");
        // Checks run in order and stop at the first hit. Any transaction, dividend or cash
        // movement blocks deletion.
        var hasTransactions = await context.InvestTransactions.AnyAsync(
            x => x.PortfolioId == id, cancellationToken)
            || await context.InvestDividends.AnyAsync(x => x.PortfolioId == id, cancellationToken)
            || await context.InvestCashMovements.AnyAsync(x => x.PortfolioId == id, cancellationToken);
        if (hasTransactions)
        {
            throw new InvestValidationException(nameof(id), "Portfel ma operacje — usuń je najpierw.");
        }

        // If anything throws before CommitAsync, disposing the transaction rolls it back, so
        // dependent rows and the portfolio are removed together or not at all.
        await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);
        var bondEvents = await context.BondEvents.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        context.BondEvents.RemoveRange(bondEvents);
        // Import/cache rows are source data; removing a manual bond portfolio must not strand diagnostics.
        var batches = await context.BondImportBatches.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        var batchIds = batches.Select(batch => batch.Id).ToList();
        // Import rows are found through their batch ids before the batches are marked for removal;
        // with no batches the query is skipped.
        if (batchIds.Count > 0)
        {
            var rows = await context.BondImportRows
                .Where(row => batchIds.Contains(row.BatchId))
                .ToListAsync(cancellationToken);
            context.BondImportRows.RemoveRange(rows);
        }

        context.BondImportBatches.RemoveRange(batches);
        var caches = await context.BondInterestCaches.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        context.BondInterestCaches.RemoveRange(caches);
        var snapshots = await context.PortfolioPositionSnapshots.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        context.PortfolioPositionSnapshots.RemoveRange(snapshots);
        var initialPositions = await context.PortfolioInitialPositions.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        context.PortfolioInitialPositions.RemoveRange(initialPositions);
        var valuations = await context.PortfolioValuations.Where(x => x.PortfolioId == id).ToListAsync(cancellationToken);
        context.PortfolioValuations.RemoveRange(valuations);
        var metric = await context.PortfolioMetrics.FirstOrDefaultAsync(x => x.PortfolioId == id, cancellationToken);
        // Removed only when a metrics row is present.
        if (metric != null)
        {
            context.PortfolioMetrics.Remove(metric);
        }

        // Every removal above is only marked until this point. A single SaveChangesAsync writes
        // them inside the transaction, which is then committed.
        context.InvestPortfolios.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }
}
