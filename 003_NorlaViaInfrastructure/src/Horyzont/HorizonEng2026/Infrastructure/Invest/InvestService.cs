using NorlaVia.Application.Invest;
using NorlaVia.Application.StockNotes;
using NorlaVia.Application.TickerResolution;
using NorlaVia.Domain.Entities;
using NorlaVia.Domain.Enums;
using NorlaVia.Domain.ValueObjects;
using NorlaVia.Infrastructure.Integrations;
using NorlaVia.Infrastructure.Import;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    public async Task<IReadOnlyList<BondInstrumentOption>> GetBondInstrumentsAsync(CancellationToken cancellationToken)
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

    public async Task<IReadOnlyList<InvestCashListItem>> GetCashMovementsAsync(int? portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var q = db.InvestCashMovements.AsNoTracking()
            .Join(
                db.InvestPortfolios.AsNoTracking(),
                c => c.PortfolioId,
                p => p.Id,
                (c, p) => new { c, PortfolioName = p.Name });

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

    public async Task<IReadOnlyList<InvestDividendListItem>> GetDividendsAsync(int? portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        await using BranotoDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var q = db.InvestDividends.AsNoTracking()
            .Join(
                db.InvestPortfolios.AsNoTracking(),
                d => d.PortfolioId,
                p => p.Id,
                (d, p) => new { d, PortfolioName = p.Name })
            .Join(
                db.InvestInstruments.AsNoTracking(),
                x => x.d.InvestInstrumentId,
                i => i.Id,
                (x, i) => new { x.d, x.PortfolioName, InstrumentSymbol = i.Symbol, InstrumentBondCode = i.BondCode })
            .Select(x => new { x.d, x.PortfolioName, x.InstrumentSymbol, x.InstrumentBondCode });

        if (portfolioId is { } pid && pid > 0)
            q = q.Where(x => x.d.PortfolioId == pid);

        var rows = await q
            .OrderByDescending(x => x.d.PayDate)
            .ThenByDescending(x => x.d.Id)
            .Select(x => new InvestDividendListItem(
                x.d.Id,
                x.d.PortfolioId,
                x.PortfolioName,
                x.d.InvestInstrumentId,
                x.InstrumentSymbol,
                x.InstrumentBondCode,
                x.d.InstrumentAccountId,
                x.d.Portion,
                x.d.RecordDate,
                x.d.PayDate,
                x.d.AmountTotal,
                x.d.AmountPerUnit,
                x.d.TaxCollected,
                x.d.Currency,
                x.d.Note))
            .ToListAsync(cancellationToken);

        return rows;
    }
}
