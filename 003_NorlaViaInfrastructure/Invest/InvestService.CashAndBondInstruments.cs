/*
 * Reads investment data for display: active bond instruments ordered by code and series, and cash
 * movements joined to their portfolio names, newest first. Each method calls EnsureSession, then
 * opens its own no-tracking context, which is disposed when the method returns.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    public async Task<IReadOnlyList<BondInstrumentOption>> ListBondInstrumentsAsync(CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.InvestInstruments
            .AsNoTracking()
            .Where(x => x.Active && x.BondCode != null && x.BondCode != "")
            .OrderBy(x => x.BondCode)
            .ThenBy(x => x.BondSeries)
            .Take(2000)
            .Select(x => new BondInstrumentOption(x.Id, x.BondCode!, x.BondSeries, x.Symbol, x.Name))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<InvestCashListItem>> ListCashAsync(int? portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var q = db.InvestCashMovements.AsNoTracking()
            .Join(
                db.InvestPortfolios.AsNoTracking(),
                c => c.PortfolioId,
                p => p.Id,
                (c, p) => new { c, PortfolioName = p.Name });

        // A null, zero or negative id leaves movements from every portfolio.
        if (portfolioId is { } pid && pid > 0)
            q = q.Where(x => x.c.PortfolioId == portfolioId);

        var rows = await q
            .OrderByDescending(x => x.c.MovementDate)
            .ThenByDescending(x => x.c.Id)
            .Select(x => new InvestCashListItem(
                x.c.Id,
                x.c.PortfolioId,
                x.PortfolioName,
                x.c.MovementDate,
                x.c.MovementType,
                x.c.Amount,
                x.c.Currency,
                x.c.Note,
                x.c.Note != null && x.c.Note.StartsWith("AUTO:")))
            .ToListAsync(cancellationToken);

        return rows;
    }

}
