/*
 * Reads investment transactions joined with their portfolio name and instrument symbol and name,
 * optionally narrowed to one portfolio, and returns them as list items with the newest first. The
 * query runs in a short-lived database context with change tracking off.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Serwis modułu inwestycji: portfele, instrumenty, transakcje i wyceny.
/// </summary>
public sealed partial class InvestService : IInvestService
{
    public async Task<IReadOnlyList<InvestTransactionListItem>> ListTransactionsAsync(
        int? portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Both joins are inner joins, so a transaction whose portfolio or instrument row is
        // missing is left out of the result.
        var query =
            from t in db.InvestTransactions.AsNoTracking()
            join p in db.InvestPortfolios.AsNoTracking()
                on t.PortfolioId equals p.Id
            join i in db.InvestInstruments.AsNoTracking()
                on t.InstrumentId equals i.Id
            select new { t, PortfolioName = p.Name, i.Symbol, InstrumentName = i.Name };

        // A null, zero or negative id applies no filter; for example, 0 returns transactions from
        // every portfolio.
        if (portfolioId is > 0)
        {
            query = query.Where(x => x.t.PortfolioId == portfolioId);
        }

        // Id breaks ties between trades on the same TradeDate so the order stays stable, and a
        // missing instrument name becomes an empty string.
        var rows = await query
            .OrderByDescending(x => x.t.TradeDate)
            .ThenByDescending(x => x.t.Id)
            .Select(x => new InvestTransactionListItem(
                x.t.Id,
                x.t.PortfolioId,
                x.PortfolioName,
                x.t.InstrumentId,
                x.Symbol,
                x.InstrumentName ?? "",
                x.t.Side,
                x.t.TradeDate,
                x.t.Qty,
                x.t.Price,
                x.t.Fee,
                x.t.Currency))
            .ToListAsync(cancellationToken);

        return rows;
    }
}
