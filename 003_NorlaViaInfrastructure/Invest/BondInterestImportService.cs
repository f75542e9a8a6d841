/*
 * Refreshes a cached accrued-interest figure for each open bond lot, using interest tables scraped
 * from obligacjeskarbowe.pl. ImportAsync loads the organization's portfolios and keeps the bond
 * ones. It normalizes their AccountType and saves, then gathers lots that have a bond code and a
 * purchase date. It downloads the catalog once and groups lots by code. For each code it finds the
 * interest period covering today's Polish date, fetches that period's page and PDF once per table
 * id, and upserts one BondInterestCache row per lot. Per-code and per-lot failures are counted and
 * reported in messages, and cache rows are saved together at the end.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Odsetki narosłe obligacji — obligacjeskarbowe.pl (tabela odsetkowa + PDF).
/// </summary>
internal sealed class BondInterestImportService
{
    /// <summary>
    /// Stamped onto every cache row this class adds or updates.
    /// </summary>
    public const string SourceName = "obligacjeskarbowe.pl";

    /// <summary>
    /// Waited before each table-page request and before each PDF download, but not before the
    /// catalog request.
    /// </summary>
    private static readonly TimeSpan RequestDelay = TimeSpan.FromMilliseconds(300);

    private readonly IHttpClientFactory httpClientFactory;
    private readonly TimeProvider timeProvider;

    public BondInterestImportService(IHttpClientFactory httpClientFactory, TimeProvider timeProvider)
    {
        this.httpClientFactory = httpClientFactory;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// A null, zero or negative portfolioId imports all of the organization's portfolios. The
    /// result carries the counts updated, rows, skipped and errors plus messages.
    /// </summary>
    public async Task<InvestBondInterestRefreshResult> ImportAsync(
        BranotoDbContext context,
        long organizationAccountId,
        int? portfolioId,
        CancellationToken cancellationToken
    )
    {
        // asOf picks the interest period and is also part of the cache row key, so each lot gets
        // one row per day.
        DateOnly asOf = BondInterestDates.TodayPoland(timeProvider);
        IQueryable<InvestPortfolio> portfolioQuery = context.InvestPortfolios.AsNoTracking()
            .Where(x => x.OrganizationAccountId == organizationAccountId);
        if (portfolioId.HasValue && portfolioId.Value > 0)
        {
            portfolioQuery = portfolioQuery.Where(x => x.Id == portfolioId.Value);
        }

        List<InvestPortfolio> allPortfolios = await portfolioQuery.ToListAsync(cancellationToken);
        // This filter runs on the already loaded list, so IsBondPortfolio executes as ordinary C#
        // code.
        List<InvestPortfolio> portfolios = allPortfolios
            .Where(x => InvestAccountTypes.IsBondPortfolio(x.AccountType))
            .ToList();
        if (portfolios.Count == 0)
        {
            return new InvestBondInterestRefreshResult(0, 0, 0, 0, ["Brak portfeli OBLIGACJE."]);
        }

        // The normalization is saved at once. It persists even when the run returns early, for
        // example after a catalog failure.
        await NormalizeBondAccountTypesAsync(context, portfolios, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        List<(int PortfolioId, string BondCode, DateOnly PurchaseDate)> lots = [];
        foreach (InvestPortfolio portfolio in portfolios)
        {
            IReadOnlyList<BondPositionRow> positions = await BondPositionEngine.ListForPortfolioAsync(
                context,
                portfolio.Id,
                cancellationToken
            );
            foreach (BondPositionRow row in positions)
            {
                // Lots without a code or purchase date are dropped silently and are not counted as
                // skipped.
                if (string.IsNullOrWhiteSpace(row.BondCode) || !row.PurchaseDate.HasValue)
                {
                    continue;
                }

                // Trimming and upper-casing make codes such as " edo0434" and "EDO0434" fall into
                // one group.
                lots.Add((portfolio.Id, row.BondCode.Trim().ToUpperInvariant(), row.PurchaseDate.Value));
            }
        }

        if (lots.Count == 0)
        {
            return new InvestBondInterestRefreshResult(0, 0, 0, 0, ["Brak otwartych pozycji obligacji z kodem emisji."]);
        }

        // The relative paths used below depend on the base address configured for this named
        // client.
        HttpClient client = httpClientFactory.CreateClient("obligacje");
        BondInterestCatalog catalog;
        try
        {
            catalog = await FetchCatalogAsync(client, cancellationToken);
        }
        catch (Exception ex)
        {
            // A catalog failure ends the run with a single error, and none of the lots is counted.
            return new InvestBondInterestRefreshResult(0, 0, 0, 1, ["Katalog tabel: " + ex.Message]);
        }

        int updated = 0;
        int rows = 0;
        int skipped = 0;
        int errors = 0;
        List<string> messages = [];
        // Several bond codes can point at the same period table, so each table id is fetched at
        // most once per run.
        Dictionary<long, BondInterestTableData> tableCache = [];

        foreach (IGrouping<string, (int PortfolioId, string BondCode, DateOnly PurchaseDate)> group in
                 lots.GroupBy(x => x.BondCode))
        {
            string bondCode = group.Key;
            if (!catalog.Issues.Any(i => string.Equals(i.BondCode, bondCode, StringComparison.OrdinalIgnoreCase)))
            {
                // Every lot in the group counts as skipped, not just one.
                skipped += group.Count();
                messages.Add($"{bondCode}: brak emisji w katalogu obligacjeskarbowe.pl");
                continue;
            }

            BondIssueRef issue = catalog.Issues.First(i =>
                string.Equals(i.BondCode, bondCode, StringComparison.OrdinalIgnoreCase));
            // Returns null when the catalog has no period of this issue matching asOf.
            BondPeriodRef? period = BondInterestCatalogParser.FindPeriod(catalog, issue.IssueId, asOf);
            if (period is null)
            {
                skipped += group.Count();
                messages.Add($"{bondCode}: brak okresu odsetkowego dla {asOf:yyyy-MM-dd}");
                continue;
            }

            BondInterestTableData table;
            try
            {
                if (!tableCache.TryGetValue(period.TableId, out BondInterestTableData? cached))
                {
                    // Only a real fetch waits; a cache hit goes straight on.
                    await Task.Delay(RequestDelay, cancellationToken);
                    table = await FetchTableAsync(client, period.TableId, cancellationToken);
                    tableCache[period.TableId] = table;
                }
                else
                {
                    table = cached;
                }
            }
            catch (Exception ex)
            {
                // A table failure counts every lot of the group as an error.
                errors += group.Count();
                messages.Add($"{bondCode}: {ex.Message}");
                continue;
            }

            foreach ((int lotPortfolioId, _, DateOnly purchaseDate) in group)
            {
                try
                {
                    decimal? accrued = BondInterestPdfParser.LookupAccrued(table, asOf, purchaseDate);
                    // A lot is still written when only the current rate is known, in which case
                    // accrued stays null.
                    if (accrued is null && table.CurrentRate is null)
                    {
                        errors++;
                        messages.Add($"{bondCode}/{purchaseDate:yyyy-MM-dd}: brak odsetek w tabeli");
                        continue;
                    }

                    // Maturity is estimated from the code prefix and the purchase date; unknown
                    // prefixes give null.
                    DateOnly? maturity = MaturityFromBondCode(purchaseDate, bondCode);
                    await UpsertCacheAsync(
                        context,
                        organizationAccountId,
                        lotPortfolioId,
                        bondCode,
                        purchaseDate,
                        asOf,
                        table.CurrentRate,
                        accrued,
                        maturity,
                        cancellationToken
                    );
                    rows++;
                    // rows and updated are always incremented together, so they end equal.
                    updated++;
                }
                catch (Exception ex)
                {
                    errors++;
                    messages.Add($"{bondCode}/{purchaseDate:yyyy-MM-dd}: {ex.Message}");
                }
            }
        }

        // One save covers all added and modified cache rows. Rows added by Add before this point
        // are not returned by the database queries in UpsertCacheAsync.
        await context.SaveChangesAsync(cancellationToken);
        return new InvestBondInterestRefreshResult(updated, rows, skipped, errors, messages);
    }

    private static async Task<BondInterestCatalog> FetchCatalogAsync(HttpClient client, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await client.GetAsync("tabela-odsetkowa/", cancellationToken);
        // A non-success status throws here, and ImportAsync turns that into an error message.
        response.EnsureSuccessStatusCode();
        string html = await response.Content.ReadAsStringAsync(cancellationToken);
        BondInterestCatalog catalog = BondInterestCatalogParser.ParseIndex(html);
        // A page that parses to no issues or no periods is treated as a failed read.
        if (catalog.Issues.Count == 0 || catalog.Periods.Count == 0)
        {
            throw new InvalidOperationException("Nie udało się odczytać listy emisji/okresów.");
        }

        return catalog;
    }

    private static async Task<BondInterestTableData> FetchTableAsync(HttpClient client, long tableId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage pageResponse =
            await client.GetAsync($"tabela-odsetkowa/?table_id={tableId}", cancellationToken);
        pageResponse.EnsureSuccessStatusCode();
        string html = await pageResponse.Content.ReadAsStringAsync(cancellationToken);
        // The table page must link to a PDF, otherwise the whole code group fails.
        string href = BondInterestCatalogParser.ExtractPdfHref(html)
            ?? throw new InvalidOperationException($"Brak PDF dla table_id={tableId}.");

        await Task.Delay(RequestDelay, cancellationToken);
        using HttpResponseMessage pdfResponse = await client.GetAsync(href.TrimStart('/'), cancellationToken);
        pdfResponse.EnsureSuccessStatusCode();
        byte[] pdf = await pdfResponse.Content.ReadAsByteArrayAsync(cancellationToken);
        // A response under 100 bytes is treated as an empty PDF.
        if (pdf.Length < 100)
        {
            throw new InvalidOperationException($"Pusty PDF dla table_id={tableId}.");
        }

        return BondInterestPdfParser.Parse(pdf);
    }

    private static async Task NormalizeBondAccountTypesAsync(
        BranotoDbContext context,
        IReadOnlyList<InvestPortfolio> portfolios,
        CancellationToken cancellationToken
    )
    {
        foreach (InvestPortfolio snapshot in portfolios)
        {
            // The comparison is ordinal, so a value differing only in case is also rewritten.
            if (string.Equals(snapshot.AccountType, "OBLIGACJE", StringComparison.Ordinal))
            {
                continue;
            }

            // The snapshots were loaded with AsNoTracking, so a tracked instance is loaded for the
            // change to be saved.
            InvestPortfolio? tracked = await context.InvestPortfolios.FirstOrDefaultAsync(
                x => x.Id == snapshot.Id,
                cancellationToken
            );
            if (tracked is not null)
            {
                tracked.AccountType = "OBLIGACJE";
            }
        }
    }

    private static async Task UpsertCacheAsync(
        BranotoDbContext context,
        long organizationAccountId,
        int portfolioId,
        string bondCode,
        DateOnly purchaseDate,
        DateOnly asOf,
        decimal? rate,
        decimal? accrued,
        DateOnly? maturity,
        CancellationToken cancellationToken
    )
    {
        // The upsert key is portfolio, bond code, purchase date and asOf date.
        BondInterestCache? row = await context.BondInterestCaches.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolioId
                && x.BondCode == bondCode
                && x.PurchaseDate == purchaseDate
                && x.AsOfDate == asOf,
            cancellationToken
        );
        if (row is null)
        {
            context.BondInterestCaches.Add(
                new BondInterestCache
                {
                    OrganizationAccountId = organizationAccountId,
                    PortfolioId = portfolioId,
                    BondCode = bondCode,
                    PurchaseDate = purchaseDate,
                    AsOfDate = asOf,
                    CurrentRate = rate,
                    AccruedInterestPer1 = accrued,
                    MaturityDate = maturity,
                    Source = SourceName,
                }
            );
            return;
        }

        // A null new value keeps the stored one, so a partial refresh does not erase earlier data.
        // Source and OrganizationAccountId are always overwritten.
        row.CurrentRate = rate ?? row.CurrentRate;
        row.AccruedInterestPer1 = accrued ?? row.AccruedInterestPer1;
        row.MaturityDate = maturity ?? row.MaturityDate;
        row.Source = SourceName;
        row.OrganizationAccountId = organizationAccountId;
    }

    private static DateOnly? MaturityFromBondCode(DateOnly purchaseDate, string bondCode)
    {
        // Codes shorter than three characters have no prefix to map, so no maturity is given.
        if (bondCode.Length < 3)
        {
            return null;
        }

        string prefix = bondCode[..3].ToUpperInvariant();
        try
        {
            // The prefix maps to a term added to the purchase date. For example, EDO gives the
            // purchase date plus 10 years, and OTS gives the purchase date plus 3 months.
            return prefix switch
            {
                "OTS" => purchaseDate.AddMonths(3),
                "ROR" => purchaseDate.AddYears(1),
                "DOS" or "DOR" => purchaseDate.AddYears(2),
                "TOS" or "TOZ" => purchaseDate.AddYears(3),
                "COI" => purchaseDate.AddYears(4),
                "ROS" => purchaseDate.AddYears(6),
                "EDO" => purchaseDate.AddYears(10),
                "ROD" => purchaseDate.AddYears(12),
                _ => null,
            };
        }
        catch
        {
            // Adding the term can throw when the result would exceed DateOnly.MaxValue; maturity
            // is then left unknown.
            return null;
        }
    }
}

/// <summary>
/// Produced by BondInterestPdfParser.Parse from a downloaded PDF. CurrentRate may be null, and
/// AccruedByDate is the source that LookupAccrued reads per asOf and purchase date.
/// </summary>
internal sealed record BondInterestTableData(
    string BondCode,
    decimal? CurrentRate,
    IReadOnlyDictionary<DateOnly, decimal> AccruedByDate
);
