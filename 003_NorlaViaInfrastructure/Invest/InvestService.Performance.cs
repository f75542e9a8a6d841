/*
 * Builds one performance row per instrument in a portfolio, including closed positions. Positions
 * come from the shared average-cost engine with fees left out of cost. Last prices, instrument
 * details, dividend totals and fee totals are then loaded in separate queries keyed by instrument
 * id and merged per position. Money values are rounded, and rows are sorted with open positions
 * first, then by symbol.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Inwestycje: wartość i wynik portfela.
/// </summary>
public sealed partial class InvestService : IInvestService
{
    public async Task<IReadOnlyList<InvestPerformanceRow>> GetOpenPerformanceAsync(
        int portfolioId, CancellationToken cancellationToken)
    {
        EnsureSession();
        // The context lives only for this call and is disposed when the method returns.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown portfolio id gives an empty list instead of an error.
        if (!await db.InvestPortfolios.AsNoTracking().AnyAsync(x => x.Id == portfolioId, cancellationToken))
            return [];

        // Koszty i P/L liczone wspólnym silnikiem pozycji (średni koszt bez prowizji — prowizje odejmowane osobno), także zamknięte.
        var positions = await PortfolioCalcEngine.CalcPositionsAvgCostAsync(db, portfolioId, includeClosed: true, cancellationToken, includeFeesInCost: false);
        if (positions.Count == 0)
            return [];
        var instrumentIds = positions.Keys.ToList();
        var prices = await PortfolioCalcEngine.GetLastPricesAsync(db, instrumentIds, cancellationToken);
        var instruments = await db.InvestInstruments.AsNoTracking()
            .Where(x => instrumentIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Dywidenda — netto przeliczona kursem transakcji.
        var dividends = await db.InvestDividends.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && instrumentIds.Contains(x.InstrumentId))
            .GroupBy(x => x.InstrumentId)
            .Select(x => new { InstrumentId = x.Key, Net = x.Sum(d => d.Net * d.FxRate) })
            .ToDictionaryAsync(x => x.InstrumentId, x => x.Net, cancellationToken);
        // Fees cover every transaction of the instrument in this portfolio, each converted by its
        // own FxRate. Because cost excludes fees, they are subtracted separately below.
        var fees = await db.InvestTransactions.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && instrumentIds.Contains(x.InstrumentId))
            .GroupBy(x => x.InstrumentId)
            .Select(x => new { InstrumentId = x.Key, Fees = x.Sum(t => t.Fee * t.FxRate) })
            .ToDictionaryAsync(x => x.InstrumentId, x => x.Fees, cancellationToken);

        var rows = new List<InvestPerformanceRow>(positions.Count);
        foreach (var (instrumentId, position) in positions)
        {
            // A missing lookup leaves the instrument or price null and the dividend or fee at its
            // default value, so the row is still produced.
            instruments.TryGetValue(instrumentId, out var instrument);
            prices.TryGetValue(instrumentId, out var price);
            dividends.TryGetValue(instrumentId, out var div);
            fees.TryGetValue(instrumentId, out var fee);

            var divRounded = Round(div);
            var feesRounded = Round(fee);

            // Pozycja zamknięta nie ma wyniku niezrealizowanego; brak ceny → brak wyceny.
            var isClosed = position.Shares <= 0;
            // For example, 10 shares, a close of 120 and an average cost of 100 give 200. An open
            // position with no price gets null. That null counts as 0 in performance and leaves
            // the percent empty.
            var unrealized = isClosed
                ? (decimal?)0
                : price is null ? null
                : Round(position.Shares * (price.Close - position.AvgCost));
            var realized = Round(position.RealizedPl);
            // For example, realized 50, unrealized 200, dividends 10 and fees 5 give 255.
            var performance = Round(realized + (unrealized ?? 0) + divRounded - feesRounded);

            // % wyniku: otwarta — na bazie pozycji; zamknięta — na zamkniętej części bazy.
            decimal? percent = null;
            // For an open position with unrealized 200, dividends 10, fees 5 and a cost basis of
            // 1000, the percent is 20.5. A zero base leaves it null, so there is no division by
            // zero.
            if (isClosed && position.CostSold > 0m)
                percent = Round((realized + divRounded - feesRounded) / position.CostSold * 100m);
            else if (!isClosed && position.CostBasis > 0m && unrealized is not null)
                percent = Round((unrealized.Value + divRounded - feesRounded) / position.CostBasis * 100m);

            rows.Add(new InvestPerformanceRow(
                instrumentId,
                instrument?.Symbol ?? $"#{instrumentId}",
                instrument?.Name ?? "",
                position.Shares,
                isClosed,
                realized,
                unrealized,
                divRounded,
                feesRounded,
                performance,
                percent));
        }

        // false sorts before true, so open positions come first.
        return rows.OrderBy(x => x.IsClosed).ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
