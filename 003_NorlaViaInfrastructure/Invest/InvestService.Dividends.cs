/*
 * Lists dividend records, each with its portfolio name and its instrument's symbol and name,
 * newest pay date first, optionally limited to one portfolio. It opens a short-lived context from
 * the factory, builds a single joined and ordered query, and turns the rows into list items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest
{
    public sealed partial class InvestService : IInvestService
    {
        public async Task<IReadOnlyList<InvestDividendListItem>> ListDividendsAsync(int? portfolioId, CancellationToken cancellationToken)
        {
            EnsureSession();
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            // These are inner joins, so a dividend whose portfolio or instrument row is missing is
            // left out.
            var query = db.InvestDividends.AsNoTracking()
                .Join(
                    db.InvestPortfolios.AsNoTracking(),
                    d => d.PortfolioId,
                    p => p.Id,
                    (d, p) => new { d, p })
                .Join(
                    db.InvestInstruments.AsNoTracking(),
                    x => x.d.InstrumentId,
                    i => i.Id,
                    (x, i) => new
                    {
                        x.d,
                        PortfolioName = x.p.Name,
                        i.Symbol,
                        InstrumentName = i.Name
                    });
            // Null, zero and negative ids all skip the filter and return dividends from every
            // portfolio.
            if (portfolioId is > 0)
                query = query.Where(x => x.d.PortfolioId == portfolioId);
            // Sorting by Id as well keeps the order stable when several dividends share a pay
            // date.
            query = query.OrderByDescending(x => x.d.PayDate)
                .ThenByDescending(x => x.d.Id);
            // A null instrument name becomes an empty string; all other fields are passed through
            // as stored.
            return await query
                .Select(x => new InvestDividendListItem(
                    x.d.Id,
                    x.d.PortfolioId,
                    x.PortfolioName,
                    x.d.InstrumentId,
                    x.Symbol,
                    x.InstrumentName ?? "",
                    x.d.PayDate,
                    x.d.Gross,
                    x.d.Tax,
                    x.d.Net,
                    x.d.Currency))
                .ToListAsync(cancellationToken);
        }
    }
}
