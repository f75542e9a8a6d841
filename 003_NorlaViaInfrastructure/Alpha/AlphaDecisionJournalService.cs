/*
 * Keeps a journal of investment decisions: entries are appended and later closed with a
 * post-mortem, and recent ones can be listed. Every method except DeleteAsync first awaits the
 * license gate. Each method that touches the database creates and disposes its own AlphaDbContext
 * from the factory, so no context or tracked entity outlives a call. Deletion is always refused.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaDecisionJournalService : IAlphaDecisionJournalService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaDecisionJournalService(
        IAlphaLicenseGate licenseGate,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaJournalEntryDto> AppendAsync(
        AlphaJournalAppendRequest request,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);

        // This is checked before a context is opened. Empty or whitespace-only text counts as
        // missing, and then nothing is written.
        if (string.IsNullOrWhiteSpace(request.ThesisJson)
            || string.IsNullOrWhiteSpace(request.ModelVersionsJson))
        {
            throw new ArgumentException("ThesisJson i ModelVersionsJson są wymagane.");
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown CompanyId fails here with InvalidOperationException naming the id, before any
        // row is added.
        var exists = await context.Companies.AnyAsync(x => x.Id == request.CompanyId, cancellationToken);
        if (!exists)
        {
            throw new InvalidOperationException($"Brak company_id={request.CompanyId}.");
        }

        // DecisionTs is stamped with the server's UTC time rather than taken from the request.
        // DecisionType is trimmed and upper-cased, so " buy " is stored as "BUY". SpecifyKind only
        // relabels DataAsOf as UTC without converting it, so 10:00 local is stored as 10:00 UTC.
        var entry = new AlphaDecisionJournalEntry
        {
            PortfolioId = request.PortfolioId,
            CompanyId = request.CompanyId,
            DecisionTs = DateTime.UtcNow,
            DecisionType = request.DecisionType.Trim().ToUpperInvariant(),
            Price = request.Price,
            ThesisJson = request.ThesisJson,
            ExpectedReturn = request.ExpectedReturn,
            ProbabilityJson = request.ProbabilityJson,
            RiskJson = request.RiskJson,
            CatalystJson = request.CatalystJson,
            ModelVersionsJson = request.ModelVersionsJson,
            DataAsOf = DateTime.SpecifyKind(request.DataAsOf, DateTimeKind.Utc)
        };

        context.DecisionJournal.Add(entry);
        await context.SaveChangesAsync(cancellationToken);
        // Mapping after SaveChanges means the returned DTO reflects the saved entity, including
        // any key set during the save.
        return Map(entry);
    }

    public async Task<AlphaJournalEntryDto> CompletePostMortemAsync(
        AlphaJournalPostMortemRequest request,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The query is tracked, with no AsNoTracking, so the field changes below are picked up by
        // SaveChanges.
        var entry = await context.DecisionJournal
            .FirstOrDefaultAsync(x => x.Id == request.EntryId, cancellationToken);
        if (entry is null)
        {
            throw new InvalidOperationException($"Brak wpisu dziennika id={request.EntryId}.");
        }

        // ??= keeps the first close time. Running the post-mortem again updates the other fields
        // but leaves ClosedAt as it was.
        entry.ClosedAt ??= DateTime.UtcNow;
        // A null in the request means "leave unchanged", so this method cannot clear a field back
        // to null.
        if (request.ResultJson is not null)
        {
            entry.ResultJson = request.ResultJson;
        }

        if (request.ThesisCorrect.HasValue)
        {
            entry.ThesisCorrect = request.ThesisCorrect;
        }

        if (request.TimingCorrect.HasValue)
        {
            entry.TimingCorrect = request.TimingCorrect;
        }

        if (request.MistakeType is not null)
        {
            entry.MistakeType = request.MistakeType;
        }

        if (request.Lessons is not null)
        {
            entry.Lessons = request.Lessons;
        }

        await context.SaveChangesAsync(cancellationToken);
        return Map(entry);
    }

    /// <summary>
    /// Task.FromException returns a faulted task, so the exception surfaces when the caller awaits,
    /// not at the call itself. No license check is made.
    /// </summary>
    public Task DeleteAsync(long entryId, CancellationToken cancellationToken = default) =>
        Task.FromException(new AlphaJournalDeleteNotSupportedException());

    public async Task<IReadOnlyList<AlphaJournalEntryDto>> ListRecentAsync(
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The query is read-only, so it runs untracked. The take value is clamped to 1..500: 0 or
        // -5 gives 1 row, 1000 gives 500.
        var rows = await context.DecisionJournal
            .AsNoTracking()
            .OrderByDescending(x => x.DecisionTs)
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(cancellationToken);

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// The DTO carries no PortfolioId, ExpectedReturn, ProbabilityJson, RiskJson or CatalystJson,
    /// even though AppendAsync stores them.
    /// </summary>
    private static AlphaJournalEntryDto Map(AlphaDecisionJournalEntry e) => new(
        e.Id,
        e.CompanyId,
        e.DecisionTs,
        e.DecisionType,
        e.Price,
        e.ThesisJson,
        e.ModelVersionsJson,
        e.DataAsOf,
        e.ClosedAt,
        e.ResultJson,
        e.ThesisCorrect,
        e.TimingCorrect,
        e.MistakeType,
        e.Lessons);
}
