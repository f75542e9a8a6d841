/*
 * Builds a dated screener snapshot by joining momentum ranking rows with opportunity statuses and
 * each company's latest daily close. The license gate is awaited first, then the ranking and the
 * statuses are fetched for the same date. With no ranking rows it returns an empty snapshot marked
 * STALE if statuses exist, or MISSING otherwise. Otherwise it opens a short-lived database
 * context, looks up closes, builds one row per ranking row, sorts them by status rank, then
 * momentum, then ticker, and notes how many rows had no status.
 */
using System.Globalization;
using NorlaVia.Application.Alpha;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaScreenerService : IAlphaScreenerService
{
    private IAlphaLicenseGate _licenseGate;
    private IAlphaScoringService _scoringService;
    private IAlphaOpportunityStatusService _opportunityStatusService;
    private IDbContextFactory<AlphaDbContext> _dbContextFactory;
    
    public AlphaScreenerService(IAlphaLicenseGate licenseGate, IAlphaScoringService scoringService, IAlphaOpportunityStatusService opportunityStatusService, IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _scoringService = scoringService;
        _opportunityStatusService = opportunityStatusService;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaScreenerSnapshot> GetSnapshotAsync(DateOnly asOfDate, CancellationToken cancellationToken = default)
    {
        // Awaited before any other call, so ranking, status and database work only start once this
        // completes.
        await _licenseGate.EnsureUnlockedAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        IReadOnlyList<AlphaMomentumRankingRow> rows = await _scoringService.GetMomentumRankingAsync(asOfDate, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        IReadOnlyList<AlphaOpportunityStatusResult> statuses = await _opportunityStatusService.GetStatusesAsOfAsync(asOfDate, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Enumerable.ToDictionary throws ArgumentException if two statuses share a CompanyId.
        Dictionary<long, AlphaOpportunityStatusResult> statusByCompany = statuses.ToDictionary(x => x.CompanyId);
        // The database context is not created on this path; only the status count decides between
        // STALE and MISSING.
        if (rows.Count == 0)
        {
            bool hasStatuses = statuses.Count > 0;
            string status = (hasStatuses ? "STALE" : "MISSING");
            string message = (hasStatuses ? ("Brak scorów Momentum OK na " + asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (STALE) — uruchom Momentum Score.") : ("Brak danych screenera na " + asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (MISSING) — sync universe, OHLCV, features, Momentum, status."));
            return new AlphaScreenerSnapshot(asOfDate, status, message, Array.Empty<AlphaScreenerRowDto>());
        }
        // Created after the empty check and disposed in the finally block, so the context lives
        // only for the close lookup below.
        AlphaDbContext db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            List<long> companyIds = rows.Select(x => x.CompanyId).ToList();
            // For each ranked company, takes the newest "1d" bar dated on or before asOfDate and
            // prefers AdjClose, falling back to Close; companies with no such bar get no entry.
            Dictionary<long, double?> latestCloseByCompany = (await (from x in db.OhlcvBars.AsNoTracking()
                where companyIds.Contains(x.CompanyId) && x.Interval == "1d" && x.BarDate <= asOfDate
                group x by x.CompanyId into g
                select new { CompanyId = g.Key, Close = g.OrderByDescending(x => x.BarDate).Select(x => x.AdjClose ?? x.Close).FirstOrDefault() }).ToListAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).ToDictionary(x => x.CompanyId, x => (double?)x.Close);
            List<AlphaScreenerRowDto> list = new List<AlphaScreenerRowDto>(rows.Count);
            foreach (AlphaMomentumRankingRow row in rows)
            {
                // A missing entry leaves status null, and a missing close leaves close null.
                statusByCompany.TryGetValue(row.CompanyId, out var status);
                latestCloseByCompany.TryGetValue(row.CompanyId, out var close);
                // Companies without a status record default to "IGNORE", which ranks 10.
                string statusCode = status?.Status ?? "IGNORE";
                list.Add(new AlphaScreenerRowDto(row.CompanyId, row.Ticker, row.Name, close, row.ScoreValue, null, null, row.Confidence, statusCode, row.Quality, "OK"));
            }
            // Example: a BUY_ZONE row (60) precedes a WATCH row (40) whatever their momentum;
            // within one status, higher momentum comes first with null treated as 0, and remaining
            // ties sort by ticker ignoring case.
            List<AlphaScreenerRowDto> sorted = list.OrderByDescending(x => StatusRank(x.Status)).ThenByDescending(x => x.Momentum.GetValueOrDefault()).ThenBy(x => x.Ticker, StringComparer.OrdinalIgnoreCase).ToList();
            // Counts companies with no status record, not rows whose status text is "IGNORE".
            int withoutStatus = sorted.Count(x => !statusByCompany.ContainsKey(x.CompanyId));
            string message = ("Screener " + asOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ": " + sorted.Count + " pozycji" + ((withoutStatus > 0) ? (", " + withoutStatus + " bez statusu (domyślnie IGNORE) — uruchom Opportunity status.") : "."));
            return new AlphaScreenerSnapshot(asOfDate, "OK", message, sorted);
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    /// <summary>
    /// Any code not listed, including "IGNORE", ranks 10 and sorts last.
    /// </summary>
    private static int StatusRank(string status)
    {
        return status switch
        {
            "BUY_ZONE" => 60,
            "ANALYZE" => 50,
            "WATCH" => 40,
            "HOLD" => 35,
            "REDUCE" => 30,
            "EXIT" => 20,
            _ => 10,
        };
    }
}
