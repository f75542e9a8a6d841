/*
 * The tests run the application's startup health check, which creates and seeds the research
 * database. Then they call every GPW Alpha service behind each screen while no licence is present.
 * Each call must throw AlphaLicenseRequiredException naming „gpw_alpha”. Afterwards the research
 * tables must hold only the seeded rows. The Steps table ties job names to the calls, and the Jobs
 * theory data feeds it.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Foundation;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Alpha;

/// <summary>
/// Zadania GPW Alpha przez kompozycję programu: baza badawcza powstaje przy starcie, a każde zadanie
/// zatrzymuje się na bramce licencji (bez ważnej licencji z „gpw_alpha” nic za nią nie działa).
/// </summary>
public sealed class AlphaGateTests
{
    private static readonly DateOnly AsOf = new(2026, 12, 4);

    [Fact]
    public async Task Research_database_is_created_and_seeded_at_start()
    {
        await using var app = await TestApp.CreateAsync();

        // After CheckAsync, the only company is the WIG index. There are five registry models, one
        // default universe filter and one active experiment (20 000 starting capital, 100 000
        // target). There is also a paper portfolio for that experiment whose cash equals the
        // starting capital.
        await app.Get<IStartupHealthService>().CheckAsync();

        await using var db = await app.Get<IDbContextFactory<AlphaDbContext>>().CreateDbContextAsync();
        var wig = await db.Companies.SingleAsync();
        Assert.Equal(("WIG", "GPW_INDEX", "WIG.INDX"), (wig.Ticker, wig.Exchange, wig.EodhdSymbol));
        Assert.Equal(
            ["alpha_score", "fundamental_score", "momentum_score", "opportunity_status", "risk_score"],
            await db.ModelRegistry.OrderBy(x => x.ModelName).Select(x => x.ModelName).ToListAsync());
        Assert.True((await db.UniverseFilters.SingleAsync()).IsDefault);
        var experiment = await db.Experiments.SingleAsync(x => x.IsActive);
        var paper = await db.PaperPortfolios.SingleAsync();
        Assert.Equal((20_000d, 100_000d), (experiment.InitialCapital, experiment.TargetValue));
        Assert.Equal((experiment.Id, "ACTIVE", 20_000d), (paper.ExperimentId, paper.Status, paper.Cash));
    }

    [Fact]
    public async Task Activation_screen_finds_the_module_locked_for_the_signed_in_administrator()
    {
        await using var app = await TestApp.CreateAsync();
        await app.Get<IStartupHealthService>().CheckAsync();
        await app.SignInAsync();

        var license = await app.Get<ILicenseService>().GetStatusAsync();
        var modules = await app.Get<IPermissionService>().GetAllowedModulesAsync();

        Assert.False(await app.Get<IAlphaLicenseGate>().IsUnlockedAsync());
        Assert.False(license.IsValid);
        // With no licence file, the reason is "missing". The signed-in administrator gets "invest"
        // but not "gpw_alpha".
        Assert.Equal("missing", license.Reason);
        Assert.Contains("invest", modules);
        Assert.DoesNotContain("gpw_alpha", modules);
    }

    public static TheoryData<string> Jobs => ["dashboard", "screener", "paper", "journal", "backtest", "company"];

    [Theory]
    [MemberData(nameof(Jobs))]
    public async Task Job_is_refused_at_the_licence_gate_and_leaves_the_research_data_untouched(string job)
    {
        await using var app = await TestApp.CreateAsync();
        await app.Get<IStartupHealthService>().CheckAsync();
        await app.SignInAsync();

        // Every step of the job is run and checked, not only the first, so each service enforces
        // the gate on its own.
        foreach (var step in Steps(app, job))
        {
            var refused = await Assert.ThrowsAsync<AlphaLicenseRequiredException>(step);
            Assert.Contains("„gpw_alpha”", refused.Message);
        }

        await using var db = await app.Get<IDbContextFactory<AlphaDbContext>>().CreateDbContextAsync();
        // Only the seeded WIG company remains, and none of the tables the jobs would fill has any
        // rows.
        Assert.Equal(1, await db.Companies.CountAsync());
        Assert.False(await db.OhlcvBars.AnyAsync() || await db.Features.AnyAsync() || await db.Scores.AnyAsync()
            || await db.OpportunityStatuses.AnyAsync() || await db.MonteCarloRuns.AnyAsync() || await db.PaperFills.AnyAsync()
            || await db.DecisionJournal.AnyAsync() || await db.BacktestRuns.AnyAsync());
    }

    /// <summary>
    /// Each job name lists the service calls behind that screen. An unknown name throws
    /// ArgumentOutOfRangeException, so a name added to Jobs without steps fails instead of passing
    /// with nothing checked.
    /// </summary>
    private static IEnumerable<Func<Task>> Steps(TestApp app, string job) => job switch
    {
        "dashboard" =>
        [
            () => app.Get<IAlphaUniverseService>().SyncMainMarketAsync(),
            () => app.Get<IAlphaUniverseFilterService>().GetDefaultAsync(),
            () => app.Get<IAlphaMarketDataService>().IngestActiveUniverseAndWigAsync(),
            () => app.Get<IAlphaFeatureService>().ComputeActiveUniverseAsOfAsync(AsOf),
            () => app.Get<IAlphaScoringService>().ScoreActiveUniverseMomentumAsOfAsync(AsOf),
            () => app.Get<IAlphaOpportunityStatusService>().EvaluateActiveUniverseAsOfAsync(AsOf),
            () => app.Get<IAlphaTargetEngineService>().GetProgressAsync(),
            () => app.Get<IAlphaMonteCarloService>().RunAsync(new AlphaMonteCarloRequest()),
            () => app.Get<IAlphaMonteCarloService>().GetLatestAsync(),
        ],
        "screener" => [() => app.Get<IAlphaScreenerService>().GetSnapshotAsync(AsOf)],
        "paper" =>
        [
            () => app.Get<IAlphaPaperPortfolioService>().GetActiveSnapshotAsync(),
            () => app.Get<IAlphaPaperPortfolioService>().FindCompanyIdByTickerAsync("PKN"),
            () => app.Get<IAlphaPaperPortfolioService>().PlaceOrderAsync(new AlphaPaperOrderRequest(1, "BUY", 10, 100)),
        ],
        "journal" =>
        [
            () => app.Get<IAlphaDecisionJournalService>().ListRecentAsync(),
            () => app.Get<IAlphaDecisionJournalService>().AppendAsync(
                new AlphaJournalAppendRequest(1, "ENTER", """{"text":"teza"}""", """{"ui":"desktop_v0"}""", DateTime.UtcNow)),
            () => app.Get<IAlphaDecisionJournalService>().CompletePostMortemAsync(
                new AlphaJournalPostMortemRequest(1, null, true, false, null, "lekcja")),
        ],
        "backtest" =>
        [
            () => app.Get<IAlphaBacktestService>().ListRunsAsync(),
            () => app.Get<IAlphaBacktestService>().RunAsync(new AlphaBacktestRunRequest("momentum_v0", AsOf.AddYears(-1), AsOf)),
        ],
        "company" => [() => app.Get<IAlphaCompanyDashboardService>().GetByTickerAsync("PKN")],
        _ => throw new ArgumentOutOfRangeException(nameof(job)),
    };
}
