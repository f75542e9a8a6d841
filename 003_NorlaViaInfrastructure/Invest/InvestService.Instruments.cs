/*
 * Returns every investment instrument, inactive ones included, ordered by symbol, as read-only
 * list items.
 */
using NorlaVia.Application.Invest;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    // ---- SŁOWNIKI ----
    public async Task<IReadOnlyList<InvestInstrumentListItem>> ListInstrumentsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // Each call creates its own context from the factory, and it is disposed asynchronously
        // when the method returns.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // No rows are filtered out, so callers must check Active themselves.
        return await db.InvestInstruments
            .AsNoTracking()
            .OrderBy(x => x.Symbol)
            .Select(x => new InvestInstrumentListItem(x.Id, x.Symbol, x.Name, x.Market, x.Currency, x.StooqTicker, x.Active))
            .ToListAsync(cancellationToken);
    }
}
