/*
 * Computes and stores tax-wrapper data for investment portfolios: yearly contribution totals
 * checked against global limit rows, yearly PIT deduction rows for IKZE-type portfolios, a
 * per-year Belka ledger for broker portfolios, and in-memory IKE/IKZE/Belka simulations. Every
 * database method opens its own short-lived context from the factory, so no tracked entities are
 * shared between calls, and the injected session, account scope and clock are the only shared
 * state. Most read methods check for a session and the portfolio's canonical type before querying.
 * Write methods call RequireEdit first. Yearly sums from cash movements and limit rows keyed by
 * tax year are merged into lists sorted newest year first and rounded with Round2 only on output.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed class PortfolioTaxWrapperService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountScope accountScope,
    IUserSession userSession,
    TimeProvider timeProvider,
    IAuthorizationService authorization) : IPortfolioTaxWrapperService
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory = dbContextFactory;
    private readonly IAccountScope accountScope = accountScope;
    private readonly IUserSession userSession = userSession;
    private readonly TimeProvider timeProvider = timeProvider;
    private readonly IAuthorizationService authorization = authorization;

    /// <summary>
    /// AdjType value that marks Belka ledger rows in PortfolioAdjustments; the save and migrate
    /// methods upsert, so they keep at most one such row per portfolio and tax year.
    /// </summary>
    private const string BelkaAdjType = "BELKA";
    /// <summary>
    /// Rates are stored as fractions; NormalizePitRate accepts only these values, and
    /// GetPitSettlementAsync returns the list to callers as the allowed choices.
    /// </summary>
    private static readonly decimal[] AllowedPitRates = [0.12m, 0.17m, 0.32m];

    /// <summary>
    /// Probes the three tables this service depends on by counting at most one row in each; any
    /// exception, such as a missing table, yields false instead of propagating.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            _ = await context.GlobalContributionLimits.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.PitSettlements.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.PortfolioAdjustments.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Year comes from the UTC clock; each limit falls back through LimitForYearAsync, so a missing
    /// or failing limits table still produces usable numbers.
    /// </summary>
    public async Task<TaxWrapperDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        var year = timeProvider.GetUtcNow().UtcDateTime.Year;
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var ike = await LimitForYearAsync(context, "ike", year, 24_576m, cancellationToken);
        var ikze = await LimitForYearAsync(context, "ikze", year, 9_388.80m, cancellationToken);
        return new TaxWrapperDefaults(year, ike, ikze);
    }

    /// <summary>
    /// Builds one row per year that has either contributions or a configured limit, newest first,
    /// with the usage percentage of that year's limit.
    /// </summary>
    public async Task<ContributionLimitsResult> GetContributionLimitsAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolio = await RequirePortfolioAsync(context, portfolioId, cancellationToken);
        var type = InvestAccountTypes.Canonical(portfolio.AccountType);
        if (!InvestAccountTypes.HasContributionLimits(type))
            throw new InvestValidationException("portfolio_id", "Limity wpłat dotyczą portfeli IKE lub OIPE.");

        var byYear = await ContributionsByYearForLimitsAsync(context, portfolioId, cancellationToken);
        var limits = await GlobalLimitsAsync(context, type, cancellationToken);
        // Comparer reverses the natural order so enumeration yields the newest year first.
        var years = new SortedDictionary<int, decimal>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        foreach (var (year, amount) in byYear)
            years[year] = amount;
        // Years with a configured limit but no contributions still appear, with 0 contributed.
        foreach (var year in limits.Keys)
            years.TryAdd(year, 0m);

        var rows = new List<ContributionLimitYearRow>();
        decimal total = 0m;
        foreach (var (year, contributed) in years)
        {
            // A year may be missing from limits or present with a null column; either way limit
            // stays null, so the row shows no limit and no percentage.
            limits.TryGetValue(year, out var limit);
            // Percentage is capped at 999 for display; for example 30000 contributed against a
            // 24000 limit gives 125.0, while a zero or null limit gives null.
            decimal? pct = limit is > 0m
                ? Math.Min(999m, Round1(contributed / limit.Value * 100m))
                : null;
            rows.Add(new ContributionLimitYearRow(year, Round2(contributed), limit is null ? null : Round2(limit.Value), pct));
            total += contributed;
        }

        return new ContributionLimitsResult(portfolioId, portfolio.Name, type, rows, Round2(total));
    }

    /// <summary>
    /// Throws unless the portfolio exists and is an IKZE type, and through RequireAccountId also
    /// unless an organization account is selected; SavePitRateAsync relies on these checks.
    /// </summary>
    public async Task<PitSettlementResult> GetPitSettlementAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolio = await RequirePortfolioAsync(context, portfolioId, cancellationToken);
        var type = InvestAccountTypes.Canonical(portfolio.AccountType);
        if (!InvestAccountTypes.HasPitSettlement(type))
            throw new InvestValidationException("portfolio_id", "Rozliczenie PIT dotyczy portfeli IKZE.");

        var accountId = RequireAccountId();
        var byYear = await ContributionsByYearForPitAsync(context, accountId, portfolioId, cancellationToken);
        var settledRows = await context.PitSettlements.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId)
            .ToDictionaryAsync(x => x.TaxYear, cancellationToken);

        // IKZE-JDG portfolios read the separate ikze_jdg limit column; every other IKZE type reads
        // ikze.
        var kind = type == "IKZE-JDG" ? "ikze_jdg" : "ikze";
        var limits = await GlobalLimitsByKindAsync(context, kind, cancellationToken);
        var years = new SortedDictionary<int, decimal>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        foreach (var (year, amount) in byYear)
            years[year] = amount;
        // Years with a saved rate or a configured limit are added with 0 contributed, so a saved
        // rate is shown even when no contributions were found for that year.
        foreach (var year in settledRows.Keys)
            years.TryAdd(year, 0m);
        foreach (var year in limits.Keys)
            years.TryAdd(year, 0m);

        var rows = new List<PitSettlementYearRow>();
        decimal totalC = 0m;
        decimal totalD = 0m;
        foreach (var (year, contributed) in years)
        {
            decimal? pitRate = settledRows.TryGetValue(year, out var row) ? row.PitRate : null;
            limits.TryGetValue(year, out var limit);
            // Only contributions up to the year's positive limit count; with 10000 contributed, a
            // 9000 limit and rate 0.32, deductible is 9000, the tax deduction 2880, and the
            // percentage 111.1 is capped to 100.
            var deductible = contributed;
            if (limit is > 0m && contributed > limit.Value)
                deductible = limit.Value;
            // Without a saved rate for the year the deduction is 0, though the contribution still
            // counts toward totalC.
            decimal taxDeductible = pitRate is null ? 0m : deductible * pitRate.Value;
            decimal? pct = limit is > 0m ? Math.Min(100m, Round1(contributed / limit.Value * 100m)) : null;
            rows.Add(new PitSettlementYearRow(
                year,
                Round2(contributed),
                pitRate,
                limit is null ? null : Round2(limit.Value),
                pct,
                Round2(taxDeductible)));
            totalC += contributed;
            totalD += taxDeductible;
        }

        return new PitSettlementResult(portfolioId, portfolio.Name, type, rows, Round2(totalC), Round2(totalD), AllowedPitRates);
    }

    /// <summary>
    /// Sets, changes or clears the stored PIT rate for one portfolio and tax year.
    /// </summary>
    public async Task SavePitRateAsync(int portfolioId, int taxYear, decimal? pitRate, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        // Called only for its checks (session, portfolio exists, IKZE type, account selected); the
        // computed settlement is discarded.
        await GetPitSettlementAsync(portfolioId, cancellationToken);
        if (taxYear is < 1990 or > 2100)
            throw new InvestValidationException("tax_year", "Nieprawidłowy rok podatkowy.");
        // Normalizes 17 to 0.17 and throws for values outside the allowed set; null passes through
        // and means clear.
        var rate = NormalizePitRate(pitRate);
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.PitSettlements.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolioId && x.TaxYear == taxYear,
            cancellationToken);
        // A null rate deletes the existing row, or does nothing if none exists; nothing is saved
        // in the no-row case.
        if (rate is null)
        {
            if (row is not null)
            {
                context.PitSettlements.Remove(row);
                await context.SaveChangesAsync(cancellationToken);
            }

            return;
        }

        // Inserts set both timestamps to the same UTC instant; updates touch only UpdatedAt so
        // CreatedAt is kept.
        var now = Now();
        if (row is null)
        {
            context.PitSettlements.Add(new PitSettlement
            {
                PortfolioId = portfolioId,
                TaxYear = taxYear,
                PitRate = rate.Value,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.PitRate = rate.Value;
            row.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Produces a continuous descending run of years, including years with no saved amount, so
    /// every year in the range can be edited.
    /// </summary>
    public async Task<BelkaLedgerResult> GetBelkaLedgerAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertBrokerAsync(context, portfolioId, cancellationToken);
        var yNow = timeProvider.GetUtcNow().UtcDateTime.Year;
        var activity = await ActivityYearsAsync(context, portfolioId, cancellationToken);
        var saved = await context.PortfolioAdjustments.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.AdjType == BelkaAdjType)
            .ToDictionaryAsync(x => x.TaxYear, cancellationToken);

        // The range always reaches at least five years back and up to the current year; with
        // current year Y and activity only in Y-8, it runs from Y-8 to Y, and saved rows outside
        // that widen it further.
        var from = activity.Count == 0 ? yNow : Math.Min(activity.Min(), yNow - 5);
        var to = Math.Max(yNow, activity.Count == 0 ? yNow : activity.Max());
        from = Math.Min(from, yNow - 5);
        if (saved.Count > 0)
        {
            from = Math.Min(from, saved.Keys.Min());
            to = Math.Max(to, saved.Keys.Max());
        }

        var rows = new List<BelkaYearRow>();
        // Summed over every row in the range, so this equals the total of all saved Belka rows for
        // the portfolio.
        decimal cumulative = 0m;
        for (var y = to; y >= from; y--)
        {
            saved.TryGetValue(y, out var adj);
            var amount = adj?.Amount ?? 0m;
            rows.Add(new BelkaYearRow(y, Round2(amount), adj?.Note));
            cumulative += amount;
        }

        return new BelkaLedgerResult(portfolioId, from, to, rows, Round2(cumulative));
    }

    /// <summary>
    /// Upserts one Belka amount for a broker portfolio and year; negative amounts are raised to 0
    /// and a zero amount deletes the row.
    /// </summary>
    public async Task SaveBelkaYearAsync(int portfolioId, int taxYear, decimal amount, string? note = null, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        if (taxYear is < 1990 or > 2100)
            throw new InvestValidationException("tax_year", "Nieprawidłowy rok podatkowy.");

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertBrokerAsync(context, portfolioId, cancellationToken);
        // Clamping before the query means negative input is treated the same as 0 in the delete
        // branch below.
        amount = Math.Max(0m, amount);
        var row = await context.PortfolioAdjustments.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolioId && x.TaxYear == taxYear && x.AdjType == BelkaAdjType,
            cancellationToken);
        if (amount <= 0m)
        {
            if (row is not null)
            {
                context.PortfolioAdjustments.Remove(row);
                await context.SaveChangesAsync(cancellationToken);
            }

            return;
        }

        if (row is null)
        {
            // AdjDate is fixed to 31 December of the tax year so the adjustment is dated at year
            // end regardless of when it was saved.
            context.PortfolioAdjustments.Add(new PortfolioAdjustment
            {
                PortfolioId = portfolioId,
                TaxYear = taxYear,
                AdjDate = new DateOnly(taxYear, 12, 31),
                AdjType = BelkaAdjType,
                Amount = amount,
                Note = NullIfEmpty(note),
                CreatedAt = Now()
            });
        }
        else
        {
            row.Amount = amount;
            row.AdjDate = new DateOnly(taxYear, 12, 31);
            // Note is trimmed and blank text becomes null; CreatedAt is left unchanged on update.
            row.Note = NullIfEmpty(note);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Moves Belka tax withdrawals recorded as cash movements into yearly ledger rows and deletes
    /// those movements, all inside one transaction so a failure leaves both tables unchanged.
    /// </summary>
    public async Task MigrateBelkaFromCashAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertBrokerAsync(context, portfolioId, cancellationToken);

        await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);
        var taxMoves = await context.InvestCashMovements
            .Where(x => x.PortfolioId == portfolioId && x.MovementType == "WITHDRAW" && x.Note != null && x.Note.StartsWith("TAX:BELKA"))
            .ToListAsync(cancellationToken);

        // Amounts are summed per calendar year of the movement date; several withdrawals in one
        // year become a single ledger amount.
        var sums = new Dictionary<int, decimal>();
        foreach (var m in taxMoves)
        {
            var y = m.MovementDate.Year;
            sums[y] = sums.GetValueOrDefault(y) + m.Amount;
        }

        foreach (var (year, amount) in sums)
        {
            // Years whose summed amount is not positive get no ledger row, but their movements are
            // still removed below.
            if (amount <= 0m) continue;
            var existing = await context.PortfolioAdjustments.FirstOrDefaultAsync(
                x => x.PortfolioId == portfolioId && x.TaxYear == year && x.AdjType == BelkaAdjType,
                cancellationToken);
            if (existing is null)
            {
                context.PortfolioAdjustments.Add(new PortfolioAdjustment
                {
                    PortfolioId = portfolioId,
                    TaxYear = year,
                    AdjDate = new DateOnly(year, 12, 31),
                    AdjType = BelkaAdjType,
                    Amount = amount,
                    Note = "Migrated from cash_movements TAX:BELKA",
                    CreatedAt = Now()
                });
            }
            else
            {
                // An existing row for the year is overwritten with the migrated sum, not added to,
                // and its note is replaced.
                existing.Amount = amount;
                existing.Note = "Migrated from cash_movements TAX:BELKA";
            }
        }

        // Removal and upserts are written in one SaveChanges call before the commit.
        context.InvestCashMovements.RemoveRange(taxMoves);
        await context.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Sums all Belka ledger rows for the portfolio; the nullable cast makes an empty set return 0,
    /// and any exception also yields 0. There is no session or portfolio-type check here.
    /// </summary>
    public async Task<decimal> GetBelkaTotalAsync(int portfolioId, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            var adjustments = await context.PortfolioAdjustments.AsNoTracking()
                .Where(x => x.PortfolioId == portfolioId && x.AdjType == BelkaAdjType)
                .SumAsync(x => (decimal?)x.Amount, cancellationToken) ?? 0m;
            return Round2(adjustments);
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// Tax applies only to positive profit; with cost 1000, proceeds 1500 and rate 20, profit is
    /// 500, tax 100 and net proceeds 1400. Negative inputs become 0, and the rate is clamped to
    /// 0–99 percent.
    /// </summary>
    public BelkaTxnSimulation SimulateBelkaTransaction(decimal cost, decimal proceeds, decimal ratePct = OkiDefaults.BelkaPct)
    {
        cost = Math.Max(0m, cost);
        proceeds = Math.Max(0m, proceeds);
        var rate = Math.Clamp(ratePct, 0m, 99m) / 100m;
        var profit = Math.Max(0m, proceeds - cost);
        var tax = profit * rate;
        return new BelkaTxnSimulation(Round2(profit), Round2(tax), Round2(proceeds - tax));
    }

    /// <summary>
    /// Compares a wrapper balance with no exit tax against the same contributions taxed with Belka
    /// on the gain, using inputs clamped into fixed ranges.
    /// </summary>
    public IkeSimulationResult SimulateIke(IkeSimulationInput input)
    {
        var years = Math.Clamp(input.Years, 1, 60);
        var usePct = Math.Clamp(input.UsePct, 0m, 100m) / 100m;
        var limitBase = Math.Max(0m, input.LimitBase);
        var indexAnnual = Math.Clamp(input.LimitIndexPct, -50m, 50m) / 100m;
        var returnMonthly = Math.Clamp(input.ReturnPct, -50m, 50m) / 100m;
        var belkaPct = Math.Clamp(input.BelkaPct, 0m, 99m) / 100m;

        decimal accGross = 0m;
        decimal accNet = 0m;
        decimal principal = 0m;
        var rows = new List<IkeSimulationYearRow>(years);

        for (var y = 1; y <= years; y++)
        {
            // Limit grows by the index rate compounded per year, so year 1 uses limitBase
            // unchanged.
            var limitThisYear = limitBase * Pow(1m + indexAnnual, y - 1);
            var contribution = limitThisYear * usePct;
            // Each year's contribution is added before growth is applied; with 10000 yearly and 10
            // percent, year 1 ends at 11000 and year 2 at (11000 + 10000) × 1.1 = 23100.
            accGross = (accGross + contribution) * (1m + returnMonthly);
            accNet = (accNet + contribution) * (1m + returnMonthly);
            rows.Add(new IkeSimulationYearRow(y, Round2(limitThisYear), Round2(contribution), Round2(accGross), Round2(accNet)));
            principal += contribution;
        }

        // Belka applies only to gain above total contributions; continuing the example with rate
        // 20, the gain of 3100 is taxed 620, giving 22480 against 23100 and an advantage of 620.
        var belkaApplied = Math.Max(0m, accNet - principal) * belkaPct;
        var netAfterBelka = accNet - belkaApplied;
        // The wrapper side is taken as the gross balance with no exit deduction.
        var netAfterExit = accGross;

        return new IkeSimulationResult(
            rows,
            Round2(principal),
            Round2(accGross),
            Round2(netAfterExit),
            Round2(accNet),
            Round2(belkaApplied),
            Round2(netAfterBelka),
            Round2(netAfterExit - netAfterBelka),
            netAfterExit >= netAfterBelka);
    }

    /// <summary>
    /// Compares a wrapper balance taxed at exit against a taxable path where each year's PIT
    /// deduction lowers the next year's net cost, with inputs clamped into fixed ranges.
    /// </summary>
    public IkzeSimulationResult SimulateIkze(IkzeSimulationInput input)
    {
        var years = Math.Clamp(input.Years, 1, 60);
        var usePct = Math.Clamp(input.UsePct, 0m, 100m) / 100m;
        var limitBase = Math.Max(0m, input.LimitBase);
        var indexAnnual = Math.Clamp(input.LimitIndexPct, -50m, 50m) / 100m;
        var returnMonthly = Math.Clamp(input.ReturnPct, -50m, 50m) / 100m;
        var pitPct = Math.Clamp(input.PitPct, 0m, 99m) / 100m;
        var exitPct = Math.Clamp(input.ExitTaxPct, 0m, 99m) / 100m;
        var belkaPct = Math.Clamp(input.BelkaPct, 0m, 99m) / 100m;

        decimal accGross = 0m;
        decimal accNet = 0m;
        decimal totalContrib = 0m;
        decimal totalPit = 0m;
        decimal totalNetSettled = 0m;
        decimal carryPit = 0m;
        var rows = new List<IkzeSimulationYearRow>(years);

        for (var y = 1; y <= years; y++)
        {
            var limitThisYear = limitBase * Pow(1m + indexAnnual, y - 1);
            var contribution = limitThisYear * usePct;
            var pitDeduction = contribution * pitPct;
            // The previous year's deduction is subtracted from this year's contribution, floored
            // at 0; with 1000 each year and 12 percent, year 1 nets 1000 and year 2 nets 880.
            var netSettled = Math.Max(0m, contribution - carryPit);
            accGross = (accGross + contribution) * (1m + returnMonthly);
            accNet = (accNet + netSettled) * (1m + returnMonthly);
            rows.Add(new IkzeSimulationYearRow(
                y,
                Round2(limitThisYear),
                Round2(contribution),
                Round2(pitDeduction),
                Round2(netSettled),
                Round2(accGross),
                Round2(accNet)));
            totalContrib += contribution;
            totalPit += pitDeduction;
            totalNetSettled += netSettled;
            // Only the latest year's deduction is carried, and the final year's deduction is never
            // subtracted from anything.
            carryPit = pitDeduction;
        }

        // Exit tax is charged on the whole gross balance, not only on the gain.
        var exitTax = accGross * exitPct;
        var netAfterExit = accGross - exitTax;
        // Belka is charged only on growth above the net amounts actually paid in on the taxable
        // path.
        var belkaApplied = Math.Max(0m, accNet - totalNetSettled) * belkaPct;
        var netAfterBelka = accNet - belkaApplied;

        return new IkzeSimulationResult(
            rows,
            Round2(totalContrib),
            Round2(totalPit),
            Round2(totalNetSettled),
            Round2(accGross),
            Round2(accNet),
            Round2(exitTax),
            Round2(netAfterExit),
            Round2(belkaApplied),
            Round2(netAfterBelka),
            Round2(netAfterExit - netAfterBelka),
            netAfterExit >= netAfterBelka);
    }

    /// <summary>
    /// Throws when a deposit would push the calendar year's contributions over the configured
    /// limit; portfolios without contribution limits return without checking.
    /// </summary>
    public async Task AssertDepositWithinLimitAsync(int portfolioId, DateOnly movementDate, decimal amount, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolio = await RequirePortfolioAsync(context, portfolioId, cancellationToken);
        var type = InvestAccountTypes.Canonical(portfolio.AccountType);
        if (!InvestAccountTypes.HasContributionLimits(type))
            return;

        // OIPE portfolios use the oipe column; every other limited type uses ike.
        var kind = type == "OIPE" ? "oipe" : "ike";
        var limits = await GlobalLimitsByKindAsync(context, kind, cancellationToken);
        var year = movementDate.Year;
        // A missing, null or non-positive limit for the movement's year blocks the deposit instead
        // of allowing it.
        if (!limits.TryGetValue(year, out var limit) || limit is null or <= 0m)
            throw new InvestValidationException("limit", $"Brak ustawionego limitu {kind.ToUpperInvariant()} dla roku {year}.");

        var accountId = RequireAccountId();
        var byYear = await ContributionsByYearForLimitsAsync(context, portfolioId, cancellationToken);
        var used = byYear.GetValueOrDefault(year);
        // With a 24000 limit, 20000 already used and a 5000 deposit, the message reports 1000.00
        // over; reaching the limit exactly is allowed.
        if (used + amount > limit.Value)
            throw new InvestValidationException("limit", $"Przekroczono limit {kind.ToUpperInvariant()} {year} o {Round2(used + amount - limit.Value):F2} zł.");
    }

    /// <summary>
    /// Sums contributions per calendar year in converted amounts (Amount × FxRate); deposits and
    /// AUTO:PF: entries count, while TAX: notes and other AUTO: notes are dropped.
    /// </summary>
    internal static async Task<Dictionary<int, decimal>> ContributionsByYearForLimitsAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken, long? excludeTransactionId = null)
    {
        var years = await context.InvestCashMovements.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && (x.MovementType == "DEPOSIT" || x.Note != null && x.Note.StartsWith("AUTO:PF:")))
            .Where(x => x.Note == null || !x.Note.StartsWith("TAX:"))
            .Where(x => x.Note == null || !x.Note.StartsWith("AUTO:") || x.Note.StartsWith("AUTO:PF:"))
            .Select(x => new { x.MovementDate, x.Amount, x.FxRate, x.Note })
            .ToListAsync(cancellationToken);
        // Drops the excluded transaction's own entries so it is not counted twice; for id 42 it
        // skips notes equal to AUTO:PF:42 or starting with AUTO:PF:42 plus a space, but not
        // AUTO:PF:420.
        var excludedNote = excludeTransactionId is > 0 ? $"AUTO:PF:{excludeTransactionId.Value}" : null;
        var map = new Dictionary<int, decimal>();
        foreach (var m in years.Where(x => excludedNote is null || x.Note is null
                     || !(x.Note == excludedNote || x.Note.StartsWith(excludedNote + " ", StringComparison.Ordinal))))
        {
            var year = m.MovementDate.Year;
            map[year] = map.GetValueOrDefault(year) + m.Amount * m.FxRate;
        }

        return map;
    }

    /// <summary>
    /// Combines transfers into the portfolio with plain deposits; unlike the limits query it
    /// applies no FX rate.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> ContributionsByYearForPitAsync(BranotoDbContext context, long accountId, int portfolioId, CancellationToken cancellationToken)
    {
        var map = new Dictionary<int, decimal>();
        try
        {
            // Transfers are matched by organization account and destination portfolio, preferring
            // the destination-side amount when one is set.
            var transfers = await context.FinancialTransactions.AsNoTracking()
                .Where(x => x.OrganizationAccountId == accountId
                    && x.Type == "TRANSFER"
                    && x.DestinationPortfolioId == portfolioId)
                .Select(x => new { x.TransactionDate, Amount = x.DestinationAmount ?? x.Amount })
                .ToListAsync(cancellationToken);
            foreach (var m in transfers)
            {
                var year = m.TransactionDate.Year;
                map[year] = map.GetValueOrDefault(year) + m.Amount;
            }
        }
        catch
        {
        }

        var movements = await context.InvestCashMovements.AsNoTracking()
            .Where(x => x.PortfolioId == portfolioId && x.MovementType == "DEPOSIT")
            .Where(x => x.Note == null || x.Note == "")
            .Select(x => new { x.MovementDate, x.Amount })
            .ToListAsync(cancellationToken);
        foreach (var m in movements)
        {
            var year = m.MovementDate.Year;
            map[year] = map.GetValueOrDefault(year) + m.Amount;
        }

        return map;
    }

    private static async Task<Dictionary<int, decimal?>> GlobalLimitsAsync(BranotoDbContext context, string accountType, CancellationToken cancellationToken)
    {
        string kind = accountType == "OIPE" ? "oipe" : "ike";
        return await GlobalLimitsByKindAsync(context, kind, cancellationToken);
    }

    /// <summary>
    /// Maps each tax year to the selected limit column, which may be null; an unknown kind maps
    /// every year to null.
    /// </summary>
    internal static async Task<Dictionary<int, decimal?>> GlobalLimitsByKindAsync(BranotoDbContext context, string kind, CancellationToken cancellationToken)
    {
        var rows = await context.GlobalContributionLimits.AsNoTracking().OrderByDescending(x => x.TaxYear).ToListAsync(cancellationToken);
        var map = new Dictionary<int, decimal?>();
        foreach (var row in rows)
        {
            decimal? value = kind switch
            {
                "ike" => row.IkeLimit,
                "ikze" => row.IkzeLimit,
                "ikze_jdg" => row.IkzeJdgLimit,
                "oipe" => row.OipeLimit,
                _ => null
            };
            map[row.TaxYear] = value;
        }

        return map;
    }

    /// <summary>
    /// Returns the year's positive limit, else the newest positive limit of any year, else the
    /// fallback; any query failure also returns the fallback.
    /// </summary>
    private static async Task<decimal> LimitForYearAsync(BranotoDbContext context, string kind, int year, decimal fallback, CancellationToken cancellationToken)
    {
        try
        {
            var limits = await GlobalLimitsByKindAsync(context, kind, cancellationToken);
            if (limits.TryGetValue(year, out var value) && value is > 0m)
                return value.Value;
            return limits.Where(x => x.Value is > 0m).OrderByDescending(x => x.Key).Select(x => x.Value).FirstOrDefault() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Throws unless the portfolio exists and its type supports the Belka ledger; used by every
    /// Belka read and write except the total.
    /// </summary>
    private static async Task AssertBrokerAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        var portfolio = await RequirePortfolioAsync(context, portfolioId, cancellationToken);
        if (!InvestAccountTypes.HasBelkaLedger(portfolio.AccountType))
            throw new InvestValidationException("portfolio_id", "Podatek Belki dotyczy portfeli typu BROKER.");
    }

    /// <summary>
    /// Loaded without tracking, so callers must not change and save the returned entity.
    /// </summary>
    private static async Task<InvestPortfolio> RequirePortfolioAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        return await context.InvestPortfolios.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken)
            ?? throw new InvestValidationException("portfolio_id", "Portfel nie został znaleziony.");
    }

    /// <summary>
    /// Collects each distinct year with a cash movement, trade or dividend, used to size the Belka
    /// ledger range; the list is unordered.
    /// </summary>
    private static async Task<List<int>> ActivityYearsAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        var years = new HashSet<int>();
        foreach (var d in await context.InvestCashMovements.AsNoTracking()
                     .Where(x => x.PortfolioId == portfolioId)
                     .Select(x => x.MovementDate)
                     .ToListAsync(cancellationToken))
            years.Add(d.Year);
        foreach (var d in await context.InvestTransactions.AsNoTracking()
                     .Where(x => x.PortfolioId == portfolioId)
                     .Select(x => x.TradeDate)
                     .ToListAsync(cancellationToken))
            years.Add(d.Year);
        foreach (var d in await context.InvestDividends.AsNoTracking()
                     .Where(x => x.PortfolioId == portfolioId)
                     .Select(x => x.PayDate)
                     .ToListAsync(cancellationToken))
            years.Add(d.Year);
        return years.ToList();
    }

    private static decimal? NormalizePitRate(decimal? value)
    {
        if (value is null)
            return null;
        var raw = value.Value;
        // Values above 1 are read as percentages, so 17 becomes 0.17 while 0.17 stays as is;
        // exactly 1 is not divided and then fails the check.
        if (raw > 1m)
            raw /= 100m;
        foreach (var allowed in AllowedPitRates)
        {
            // A small tolerance absorbs decimal noise from the division, and the canonical value
            // is returned.
            if (Math.Abs(raw - allowed) < 0.00001m)
                return allowed;
        }

        throw new InvestValidationException("pit_rate", "Nieprawidłowa stawka PIT (dozwolone: 12, 17, 32).");
    }

    /// <summary>
    /// Throws when no user is signed in.
    /// </summary>
    private void EnsureSession()
    {
        if (userSession.CurrentUser is null)
            throw new InvestValidationException("session", "Brak aktywnej sesji.");
    }

    private long RequireAccountId()
        => accountScope.CurrentAccountId ?? throw new InvestValidationException("account", "Brak wybranego konta organizacji.");

    private DateTime Now() => timeProvider.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Trims and turns empty or whitespace-only text into null so blank notes are not stored.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 rather than the banker's 2.34.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    private static decimal Round1(decimal value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Integer power by repeated multiplication, which keeps decimal precision; zero or negative
    /// exponents return 1, and Pow(1.1m, 2) is 1.21.
    /// </summary>
    private static decimal Pow(decimal basis, int exp)
    {
        if (exp <= 0)
            return 1m;
        decimal result = 1m;
        for (var i = 0; i < exp; i++)
            result *= basis;
        return result;
    }
}
