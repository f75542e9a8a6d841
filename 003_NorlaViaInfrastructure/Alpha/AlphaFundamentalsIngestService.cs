/*
 * Records point-in-time fundamentals as a revision chain for each company, fiscal period and
 * period end. Each upsert marks the current non-superseded row as superseded, inserts a new row
 * with the next revision number, and then links the old row to the new one's id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaFundamentalsIngestService : IAlphaFundamentalsIngestService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaFundamentalsIngestService(IAlphaLicenseGate licenseGate, IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<int> UpsertPitAsync(AlphaFundamentalPitUpsert row, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        // An unset DateTime (default) is rejected, after the license check but before any database
        // access.
        if (row.AvailableAt == default)
        {
            throw new ArgumentException("available_at jest wymagany (PIT).");
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Takes the highest revision among rows not yet superseded. Its number seeds the new
        // revision.
        var existing = await context.FundamentalsPit
            .Where(x => x.CompanyId == row.CompanyId && x.FiscalPeriod == row.FiscalPeriod && x.PeriodEnd == row.PeriodEnd && !x.IsSuperseded)
            .OrderByDescending(x => x.Revision)
            .FirstOrDefaultAsync(cancellationToken);
        var now = DateTime.UtcNow;
        if (existing != null)
        {
            existing.IsSuperseded = true;
        }

        var entity = new AlphaFundamentalPit
        {
            CompanyId = row.CompanyId,
            FiscalPeriod = row.FiscalPeriod,
            PeriodEnd = row.PeriodEnd,
            AvailableAt = DateTime.SpecifyKind(row.AvailableAt, DateTimeKind.Utc),
            PeriodType = row.PeriodType,
            Currency = row.Currency,
            Revenue = row.Revenue,
            Ebit = row.Ebit,
            NetIncome = row.NetIncome,
            Equity = row.Equity,
            Debt = row.Debt,
            Revision = (existing?.Revision ?? 0) + 1,
            IsSuperseded = false,
            SupersededById = null,
            Source = row.Source,
            IngestedAt = now,
            Quality = "OK",
            Confidence = 0.5
        };

        context.FundamentalsPit.Add(entity);
        // The first save inserts the new row so that its generated Id exists. Only then can the
        // second save point the superseded row at it.
        await context.SaveChangesAsync(cancellationToken);
        if (existing != null)
        {
            existing.SupersededById = entity.Id;
            await context.SaveChangesAsync(cancellationToken);
        }

        // Returns 1 on every successful call, whether it inserted a first revision or a later one.
        return 1;
    }
}
