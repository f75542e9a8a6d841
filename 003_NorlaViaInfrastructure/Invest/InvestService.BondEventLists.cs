/*
 * Reads bond events and bond import batches for display. Each method calls EnsureSession first,
 * then uses a fresh no-tracking context from the factory. Events are joined to their portfolio
 * name and instrument bond code and series, optionally narrowed to one portfolio, and capped at
 * the newest 500.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    public async Task<IReadOnlyList<BondEventListItem>> ListBondEventsAsync(int? portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Both joins are inner joins, so an event with no matching portfolio or instrument row is
        // left out.
        var query = context.BondEvents.AsNoTracking().Join(
            context.InvestPortfolios.AsNoTracking(),
            e => e.PortfolioId,
            p => p.Id,
            (e, p) => new { e, p }).Join(
            context.InvestInstruments.AsNoTracking(),
            joined => joined.e.InstrumentId,
            i => i.Id,
            (joined, i) => new { e = joined.e, PortfolioName = joined.p.Name, BondCode = i.BondCode, BondSeries = i.BondSeries });
        // A null, zero or negative portfolioId applies no filter, so events from every portfolio
        // are listed.
        if (portfolioId.HasValue && portfolioId.Value > 0)
        {
            query = query.Where(x => x.e.PortfolioId == portfolioId);
        }
        // Ordering by Id after EventDate makes the order and the 500-row cut repeatable when
        // events share a date.
        var raw = await query.OrderByDescending(x => x.e.EventDate).ThenByDescending(x => x.e.Id).Take(500).ToListAsync(cancellationToken);
        // Mapping runs in memory after the fetch. An unknown NormalizedType is used as its own
        // label, and a null BondCode becomes empty. The last field is true only when ImportBatchId
        // is set.
        return (from x in raw
                select new BondEventListItem(x.e.Id, x.e.PortfolioId, x.PortfolioName, x.e.InstrumentId, x.BondCode ?? "", x.BondSeries, x.e.EventDate, x.e.NormalizedType, BondEventTypes.Labels.GetValueOrDefault(x.e.NormalizedType, x.e.NormalizedType), x.e.Status, x.e.Qty, x.e.Amount, x.e.Currency, x.e.Note, x.e.ImportBatchId.HasValue)).ToList();
    }

    public async Task<IReadOnlyList<BondImportBatchItem>> ListBondImportBatchesAsync(int portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.BondImportBatches.AsNoTracking().Where(x => x.PortfolioId == portfolioId).OrderByDescending(x => x.ImportedAt).ThenByDescending(x => x.Id).Take(50).Select(x => new BondImportBatchItem(x.Id, x.PortfolioId, x.SourceFilename, x.ImportedAt, x.RowsTotal, x.RowsInserted, x.RowsSkipped, x.RowsCancelled, x.Status, x.ErrorMessage)).ToListAsync(cancellationToken);
    }
}
