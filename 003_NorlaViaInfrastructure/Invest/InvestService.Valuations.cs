/*
 * Lists stored portfolio valuations and loads the latest manual value per portfolio for other
 * parts of the service. Both methods read through a short-lived context built by the factory, with
 * no change tracking.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using NuGet.Versioning;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// Each row pairs a valuation with its portfolio's name through an inner join, so a valuation
    /// whose portfolio row is absent is not listed.
    /// </summary>
    public async Task<IReadOnlyList<InvestValuationListItem>> ListValuationsAsync (int? portfolioId , CancellationToken cancellationToken)
    {
        EnsureSession ();
        await using var context = await _dbContextFactory.CreateDbContextAsync (cancellationToken);

        var query = context.PortfolioValuations.AsNoTracking ()
            .Join (context.InvestPortfolios.AsNoTracking () , v => v.PortfolioId , p => p.Id , (v , p) => new { v , PortfolioName = p.Name });

        // A null, zero or negative id applies no filter and returns valuations for every
        // portfolio.
        if (portfolioId.HasValue && portfolioId.Value > 0)
            query = query.Where (x => x.v.PortfolioId == portfolioId.Value);

        // Newest month comes first; rows that share a month have no further order.
        return await query.OrderByDescending (x => x.v.YearMonth)
            .Select (x => new InvestValuationListItem (x.v.Id , x.v.PortfolioId , x.PortfolioName , x.v.YearMonth , x.v.ValueAmount , x.v.Note))
            .ToListAsync (cancellationToken);
    }

    /// <summary>
    /// Fetches the id, month and amount for the given portfolios.
    /// PortfolioMetricsEngine.LatestManualValuations reduces them to a dictionary keyed by
    /// portfolio id. Any exception during the query gives an empty dictionary instead of
    /// propagating, so callers cannot tell a failure from having no valuations.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> LoadLatestManualValuationsAsync (
        BranotoDbContext context , List<int> portfolioIds , CancellationToken cancellationToken)
    {
        // Skips the database call entirely for an empty id list.
        if (portfolioIds.Count == 0)
            return new ();

        try
        {
            var rows = await context.PortfolioValuations.AsNoTracking ()
                .Where (x => portfolioIds.Contains (x.PortfolioId))
                .Select (x => new { x.PortfolioId, x.YearMonth, x.ValueAmount })
                .ToListAsync (cancellationToken);

            return PortfolioMetricsEngine.LatestManualValuations (
                rows.Select (x => (x.PortfolioId, x.YearMonth, x.ValueAmount)));
        }
        catch
        {
            return new ();
        }
    }
}
