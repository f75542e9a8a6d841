/*
 * Reports how far the active paper portfolio's net asset value has moved from its experiment's
 * initial capital toward its target value, and what return the remaining time would require. The
 * service passes the license gate, reads the active snapshot, loads the matching experiment
 * without change tracking, and hands those figures and today's UTC date to a pure static
 * calculation that builds the result record.
 */
using System.Globalization;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaTargetEngineService : IAlphaTargetEngineService
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaPaperPortfolioService _paperService;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaTargetEngineService(
        IAlphaLicenseGate licenseGate,
        IAlphaPaperPortfolioService paperService,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _paperService = paperService;
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AlphaTargetProgress> GetProgressAsync(CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        var snap = await _paperService.GetActiveSnapshotAsync(cancellationToken);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws if no experiment has the snapshot's ExperimentId.
        var experiment = await context.Experiments.AsNoTracking()
            .FirstAsync(x => x.Id == snap.ExperimentId, cancellationToken);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        return AlphaTargetMath.Compute(snap.Nav, experiment.InitialCapital, experiment.TargetValue, today, experiment.TargetDate);
    }
}

internal static class AlphaTargetMath
{
    public static AlphaTargetProgress Compute(double currentNav, double initialCapital, double targetValue, DateOnly today, DateOnly targetDate)
    {
        // Floored at 1e-9 so a target at or below the initial capital cannot divide by zero or
        // flip the sign.
        var denom = Math.Max(targetValue - initialCapital, 1e-9);
        // Example: initial 10000, target 20000, nav 15000 gives 5000/10000 = 0.5, so ProgressPct
        // is 50; a nav below 10000 clamps to 0.
        var progress = Math.Clamp((currentNav - initialCapital) / denom, 0d, 10d); // 0..10 = 0..1000% (after TP nav can exceed)
        // Zero once the target date has passed.
        var daysLeft = Math.Max(0, targetDate.DayNumber - today.DayNumber);
        // NaN for a non-positive nav, where the ratio has no meaning.
        var requiredPeriod = currentNav > 0 ? (targetValue / currentNav) - 1d : double.NaN;
        // 30.4375 is 365.25/12 days per month; the one-day floor keeps the exponent finite when
        // daysLeft is 0. Example: 61 days gives about 2.004 months, and a target/nav ratio of 2
        // then needs about 41.4% a month.
        var months = Math.Max(daysLeft / 30.4375, 1d / 30.4375);
        var weeks = Math.Max(daysLeft / 7d, 1d / 7d);
        var monthlyReq = currentNav > 0 ? Math.Pow(targetValue / currentNav, 1d / months) - 1d : double.NaN;
        var weeklyReq = currentNav > 0 ? Math.Pow(targetValue / currentNav, 1d / weeks) - 1d : double.NaN;

        return new AlphaTargetProgress(
            CurrentNav: currentNav,
            InitialCapital: initialCapital,
            TargetValue: targetValue,
            ProgressPct: progress * 100d,
            DaysLeft: daysLeft,
            RequiredTotalReturn: requiredPeriod,
            RequiredMonthlyCompounded: monthlyReq,
            RequiredWeeklyCompounded: weeklyReq,
            RiskWarning: "Required return nie oznacza osiągalności — patrz Monte Carlo P(target) i P(ruin).",
            Message: string.Create(CultureInfo.InvariantCulture,
                $"CURRENT={currentNav:N2} TARGET={targetValue:N2} PROGRESS={progress:P1} DAYS LEFT={daysLeft}."));
    }
}
