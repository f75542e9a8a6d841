/*
 * Builds read-only portfolio, transaction and performance views from the investment tables. Each
 * public method calls EnsureSession first, then opens its own database context from _dbFactory,
 * which is disposed when the method returns, and reads without change tracking. Measurable
 * portfolios take their figures from PortfolioMetrics keyed by portfolio id. Manual-valuation
 * portfolios take their stored current value and update time, plus the latest value returned by
 * LoadLatestManualValuationsAsync.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// Returns every portfolio sorted by name, or an empty list when there are none, each paired
    /// with metrics or manual-valuation data according to its account type.
    /// </summary>
    public async Task<IReadOnlyList<InvestPortfolioListItem>> GetPortfoliosAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var list = await db.InvestPortfolios
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
        // All metric rows are loaded, not only those for the listed portfolios; ToDictionary
        // throws if two rows share a PortfolioId.
        var metrics = (await db.PortfolioMetrics.AsNoTracking().ToListAsync(cancellationToken))
            .ToDictionary(x => x.PortfolioId);

        // Only manual-valuation portfolio ids are passed on, so the valuation lookup skips
        // measurable accounts.
        var manualPortfolioIds = list
            .Where(p => InvestAccountTypes.IsManualValuation(p.AccountType))
            .Select(p => p.Id)
            .ToList();
        var latestManualNav = await LoadLatestManualValuationsAsync(
            db,
            manualPortfolioIds,
            cancellationToken);

        var belkaByPortfolio = new Dictionary<int, decimal>();
        try
        {
            belkaByPortfolio = await db.PortfolioAdjustments.AsNoTracking()
                .Where(x => x.AdjType == "BELKA")
                .GroupBy(x => x.PortfolioId)
                .Select(g => new { PortfolioId = g.Key, Total = g.Sum(x => x.Amount) })
                .ToDictionaryAsync(x => x.PortfolioId, x => x.Total, cancellationToken);
        }
        catch
        {
            // tabela portfolio_adjustments moze jeszcze nie istniec
        }

        return list.Select(ToListItem).ToList();

        // Local function that reads the metrics and latestManualNav dictionaries captured above.
        // When a measurable portfolio has no metrics row, m is null and every m?. field becomes
        // null.
        InvestPortfolioListItem ToListItem(InvestPortfolio p)
        {
            // If the account type is neither measurable nor manual, both flags are false and only
            // id, name, type and cash balance are filled.
            bool meas = p.AccountType == InvestAccountTypes.Measurable;
            bool manual = InvestAccountTypes.IsManualValuation(p.AccountType);
            // The cost-basis flag below needs a positive CostBasis, so a metrics row with
            // CostBasis 0 still yields false.
            PortfolioMetricsCurrent? m = meas ? metrics.GetValueOrDefault(p.Id) : null;
            return new InvestPortfolioListItem(
                p.Id,
                p.Name,
                p.AccountType,
                p.CashBalance,
                meas ? m?.RealizedPnL : null,
                meas ? m?.UnrealizedPnL : null,
                meas ? m?.TotalPnL : null,
                meas ? m?.EndingMarketValue : null,
                meas ? m?.CostBasis : null,
                meas ? m?.TradeCount : null,
                meas ? m?.WinRate : null,
                meas ? m?.RealizedPnLAvailable : null,
                meas ? m?.SpiderStatsAvailable : null,
                meas && m is not null && m.CostBasis > 0,
                meas,
                manual,
                manual ? p.ManualCurrentValue : null,
                manual && latestManualNav.TryGetValue(p.Id, out var nav) ? nav : null,
                manual ? p.ManualValuationUpdatedAt : null);
        }
    }

    /// <summary>
    /// Lists transactions, newest first, for one portfolio or for all of them.
    /// </summary>
    public async Task<IReadOnlyList<InvestTransactionListItem>> GetTransactionsAsync(
        int? portfolioId,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        IQueryable<InvestTransaction> q = db.InvestTransactions.AsNoTracking();
        // A null, zero or negative portfolioId applies no filter, so -1 returns every transaction.
        if (portfolioId is > 0)
            q = q.Where(x => x.PortfolioId == portfolioId.Value);

        // Id breaks ties between transactions on the same date, e.g. ids 7 and 9 dated the same
        // day come out as 9 then 7.
        var list = await q.OrderByDescending(x => x.Date).ThenByDescending(x => x.Id)
            .ToListAsync(cancellationToken);
        return list.Select(ToListItem).ToList();
    }

    /// <summary>
    /// Produces one performance row per portfolio, sorted by name, combining metrics, manual
    /// valuations and summed BELKA adjustments.
    /// </summary>
    public async Task<IReadOnlyList<InvestPerformanceRow>> GetPortfolioPerformanceAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        var portfolios = await db.InvestPortfolios.AsNoTracking().ToListAsync(cancellationToken);
        var metrics = (await db.PortfolioMetrics.AsNoTracking().ToListAsync(cancellationToken))
            .ToDictionary(x => x.PortfolioId);

        var manualIds = portfolios.Where(p => InvestAccountTypes.IsManualValuation(p.AccountType)).Select(p => p.Id).ToList();
        var manualNav = await LoadLatestManualValuationsAsync(db, manualIds, cancellationToken);

        // Stays empty if the adjustment query fails, so every row then reports 0m for BELKA.
        var belkaByPortfolio = new Dictionary<int, decimal>();
        try
        {
            // Sums Amount per portfolio over adjustments whose AdjType is "BELKA"; a portfolio
            // with no such rows is absent and gets 0m below.
            belkaByPortfolio = await db.PortfolioAdjustments.AsNoTracking()
                .Where(x => x.AdjType == "BELKA")
                .GroupBy(x => x.PortfolioId)
                .Select(g => new { PortfolioId = g.Key, Total = g.Sum(x => x.Amount) })
                .ToDictionaryAsync(x => x.PortfolioId, x => x.Total, cancellationToken);
        }
        catch { }

        var rows = new List<InvestPerformanceRow>();
        foreach (var p in portfolios.OrderBy(x => x.Name))
        {
            // m stays null when there is no metrics row, which is why every measurable field below
            // also checks m is not null.
            metrics.TryGetValue(p.Id, out var m);
            // nav keeps its default when there is no entry, so the row checks ContainsKey to pass
            // null rather than that default.
            manualNav.TryGetValue(p.Id, out var nav);
            // Unlike the list item, the BELKA total is filled for every account type, and a
            // separate flag is true only for a measurable portfolio that has metrics.
            rows.Add(new InvestPerformanceRow(
                p.Id,
                p.Name,
                p.AccountType,
                p.AccountType == InvestAccountTypes.Measurable,
                p.AccountType == InvestAccountTypes.Measurable && m is not null && m.CostBasis > 0,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.RealizedPnL : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.UnrealizedPnL : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.TotalPnL : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.EndingMarketValue : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.CostBasis : null,
                belkaByPortfolio.TryGetValue(p.Id, out var belka) ? belka : 0m,
                InvestAccountTypes.IsManualValuation(p.AccountType) ? p.ManualCurrentValue : null,
                InvestAccountTypes.IsManualValuation(p.AccountType) && manualNav.ContainsKey(p.Id) ? nav : null,
                InvestAccountTypes.IsManualValuation(p.AccountType) ? p.ManualValuationUpdatedAt : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null && m.RealizedPnLAvailable,
                p.AccountType == InvestAccountTypes.Measurable && m is not null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null && m.SpiderStatsAvailable,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.WinRate : null,
                p.AccountType == InvestAccountTypes.Measurable && m is not null ? m.TradeCount : null));
        }

        // Rows come out in name order, because the loop iterates the portfolios sorted by name.
        return rows;
    }
}
