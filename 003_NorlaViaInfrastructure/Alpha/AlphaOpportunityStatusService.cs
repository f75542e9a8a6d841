/*
 * Works out an opportunity status for companies on a given date and stores it as one row per
 * company, date and rule version. Each public method first calls the license gate, then opens its
 * own short-lived context from the factory. A single evaluation gathers three inputs and hands
 * them to OpportunityStatusRules: thresholds from the newest "opportunity_status" registry entry,
 * the momentum score under the newest "momentum_score" model, and liquidity from the universe
 * filter. It then inserts or updates the stored row and saves. The batch method repeats this for
 * every active GPW_MAIN company, and the read method returns stored rows for the fixed rule
 * version.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Alpha.Status;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaOpportunityStatusService : IAlphaOpportunityStatusService
{
    private readonly IAlphaLicenseGate licenseGate;
    private readonly IAlphaUniverseFilterService filterService;
    private readonly IDbContextFactory<AlphaDbContext> dbContextFactory;

    public AlphaOpportunityStatusService(
        IAlphaLicenseGate licenseGate,
        IAlphaUniverseFilterService filterService,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        this.licenseGate = licenseGate;
        this.filterService = filterService;
        this.dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaOpportunityStatusResult> EvaluateCompanyAsOfAsync(
        long companyId,
        DateOnly asOfDate,
        bool isHeld = false,
        CancellationToken cancellationToken = default)
    {
        // Runs before any context is opened, so no database work happens ahead of the gate.
        await licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using AlphaDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        OpportunityStatusRules.Thresholds thresholds = await LoadThresholdsAsync(context, cancellationToken);
        // The newest model by CreatedAt wins. If none is registered, momentum and confidence stay
        // null and quality stays "MISSING".
        AlphaModelRegistryEntry? momentumModel = await context.ModelRegistry
            .AsNoTracking()
            .Where(x => x.ModelName == "momentum_score")
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        double? momentum = null;
        double? confidence = null;
        string quality = "MISSING";
        if (momentumModel is not null)
        {
            // Matches only scores under that newest model for the exact date, so scores written by
            // older models are ignored.
            AlphaScore? momentumScore = await context.Scores
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    x => x.CompanyId == companyId
                         && x.AsOfDate == asOfDate
                         && x.ScoreType == "momentum"
                         && x.ModelRegistryId == momentumModel.Id,
                    cancellationToken);
            if (momentumScore is not null)
            {
                momentum = momentumScore.ScoreValue;
                confidence = momentumScore.Confidence;
                quality = momentumScore.Quality;
                // The comparison is ordinal and case-sensitive: quality "ok" or "STALE" nulls
                // momentum, while confidence and that quality string are still passed to the
                // rules.
                if (!string.Equals(momentumScore.Quality, "OK", StringComparison.Ordinal))
                {
                    momentum = null;
                }
            }
        }

        // Evaluates the whole universe for every single company, so the batch path repeats this
        // work once per id.
        bool isLiquid = await IsLiquidAsync(companyId, cancellationToken);
        (string status, string reasonJson) = OpportunityStatusRules.Evaluate(
            new AlphaOpportunityStatusInput(momentum, confidence, quality, isLiquid, isHeld, false),
            thresholds,
            "opportunity_status_v0.1");

        var result = new AlphaOpportunityStatusResult(
            CompanyId: companyId,
            AsOfDate: asOfDate,
            Status: status,
            RuleVersion: "opportunity_status_v0.1",
            ReasonJson: reasonJson);

        // UpsertAsync only stages the change on this context. SaveChangesAsync commits it, and it
        // detects edits because the existing row was loaded with tracking.
        await UpsertAsync(context, result, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        return result;
    }

    public async Task<AlphaOpportunityBatchResult> EvaluateActiveUniverseAsOfAsync(
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await licenseGate.EnsureUnlockedAsync(cancellationToken);
        List<long> ids;
        // The id list is read in its own context, which is disposed before the loop. Each company
        // then gets a fresh context from EvaluateCompanyAsOfAsync.
        await using (AlphaDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken))
        {
            ids = await context.Companies
                .AsNoTracking()
                .Where(x => x.Exchange == "GPW_MAIN" && x.IsActiveUniverse)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
        }

        // Companies are saved one by one, so an exception midway leaves earlier companies stored.
        // Every company is evaluated with isHeld false.
        foreach (long companyId in ids)
        {
            await EvaluateCompanyAsOfAsync(companyId, asOfDate, cancellationToken: cancellationToken);
        }

        // The count is the number of ids attempted, not a tally by status.
        return new AlphaOpportunityBatchResult(
            asOfDate,
            ids.Count,
            "opportunity_status_v0.1",
            $"Opportunity status @{asOfDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}: evaluated={ids.Count}, rule={"opportunity_status_v0.1"}.");
    }

    public async Task<IReadOnlyList<AlphaOpportunityStatusResult>> GetStatusesAsOfAsync(
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        await licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using AlphaDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Returns only rows for this rule version, ordered by CompanyId. An empty date gives an
        // empty list.
        List<AlphaOpportunityStatus> rows = await context.OpportunityStatuses
            .AsNoTracking()
            .Where(x => x.AsOfDate == asOfDate && x.RuleVersion == "opportunity_status_v0.1")
            .OrderBy(x => x.CompanyId)
            .ToListAsync(cancellationToken);
        return rows
            .Select(x => new AlphaOpportunityStatusResult(
                x.CompanyId,
                x.AsOfDate,
                x.Status,
                x.RuleVersion,
                x.ReasonJson ?? "{}"))
            .ToList();
    }

    private async Task<bool> IsLiquidAsync(long companyId, CancellationToken cancellationToken)
    {
        // A company missing from the evaluated universe counts as not liquid, as does one present
        // with Passed false.
        IReadOnlyList<AlphaUniverseCompanyRow> universe = await filterService.EvaluateUniverseAsync(null, cancellationToken);
        AlphaUniverseCompanyRow? row = universe.FirstOrDefault(x => x.CompanyId == companyId);
        return row is not null && row.Passed;
    }

    private static async Task<OpportunityStatusRules.Thresholds> LoadThresholdsAsync(
        AlphaDbContext context,
        CancellationToken cancellationToken)
    {
        AlphaModelRegistryEntry? model = await context.ModelRegistry
            .AsNoTracking()
            .Where(x => x.ModelName == "opportunity_status")
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        // With no registry entry, ParseThresholds receives null.
        return OpportunityStatusRules.ParseThresholds(model?.ParametersJson);
    }

    private static async Task UpsertAsync(
        AlphaDbContext context,
        AlphaOpportunityStatusResult result,
        CancellationToken cancellationToken)
    {
        // No AsNoTracking here, so the property assignments below are picked up by the caller's
        // SaveChangesAsync.
        AlphaOpportunityStatus? current = await context.OpportunityStatuses
            .FirstOrDefaultAsync(
                x => x.CompanyId == result.CompanyId
                     && x.AsOfDate == result.AsOfDate
                     && x.RuleVersion == result.RuleVersion,
                cancellationToken);

        DateTime now = DateTime.UtcNow;
        if (current is null)
        {
            context.OpportunityStatuses.Add(new AlphaOpportunityStatus
            {
                CompanyId = result.CompanyId,
                AsOfDate = result.AsOfDate,
                Status = result.Status,
                RuleVersion = result.RuleVersion,
                ReasonJson = result.ReasonJson,
                IngestedAt = now,
            });
            return;
        }

        // The key fields (company, date, rule version) stay as found. Only the outcome and
        // IngestedAt are replaced, with IngestedAt set to the current UTC time.
        current.Status = result.Status;
        current.ReasonJson = result.ReasonJson;
        current.IngestedAt = now;
    }
}
