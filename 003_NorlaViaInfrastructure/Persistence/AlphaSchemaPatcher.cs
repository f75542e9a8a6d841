/*
 * Prepares the alpha database. ApplyAsync makes sure the database file's folder exists, opens one
 * context from the factory, creates the database if it is absent, sets the schema_version meta row
 * to "1", and then inserts seed rows. Each seed step checks for its own rows first, so repeated
 * runs add only what is missing and leave existing rows unchanged. All seed inserts share one
 * context, so any SaveChangesAsync along the way, in EnsureModelAsync or after the experiment
 * insert, also writes whatever earlier steps left pending.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using NorlaVia.Application.Abstractions;
using NorlaVia.Domain.Entities;

namespace NorlaVia.Infrastructure.Persistence;

internal sealed class AlphaSchemaPatcher : IAlphaSchemaPatcher
{
    private readonly IAppPaths _appPaths;
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public AlphaSchemaPatcher(IAppPaths appPaths, IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _appPaths = appPaths;
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// The steps run in this order because the folder must exist before the database file can be
    /// created, and the version and seed queries need the tables that EnsureCreatedAsync makes.
    /// EnsureCreatedAsync does nothing when the database already exists, so tables added to the
    /// model later are not created here.
    /// </summary>
    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        // Ensure directory exists
        var dir = Path.GetDirectoryName(_appPaths.AlphaDatabasePath);
        // A bare file name gives an empty directory part and a root path gives null, and both skip
        // folder creation.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        
        await context.Database.EnsureCreatedAsync(cancellationToken);
        await EnsureSchemaVersionAsync(context, cancellationToken);
        await SeedAsync(context, cancellationToken);
    }

    /// <summary>
    /// The first read is untracked, so when the stored value differs, the row is fetched again with
    /// tracking, because a change to the untracked instance would not be saved. Any stored value
    /// other than "1", for example "2", is overwritten with "1", and a missing row is inserted.
    /// </summary>
    private static async Task EnsureSchemaVersionAsync(AlphaDbContext context, CancellationToken cancellationToken)
    {
        var versionKey = await context.SchemaMeta
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == "schema_version", cancellationToken);

        if (versionKey is null)
        {
            context.SchemaMeta.Add(new AlphaSchemaMeta
            {
                Key = "schema_version",
                Value = 1.ToString(CultureInfo.InvariantCulture)
            });
            await context.SaveChangesAsync(cancellationToken);
            return;
        }

        if (versionKey.Value != 1.ToString(CultureInfo.InvariantCulture))
        {
            var tracked = await context.SchemaMeta.FirstAsync(x => x.Key == "schema_version", cancellationToken);
            tracked.Value = 1.ToString(CultureInfo.InvariantCulture);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Seeds an index company with a listing row, five model registry entries, a default universe
    /// filter, and an active experiment with its paper portfolio. Each block checks its own
    /// condition, so a partly seeded database gets only the missing pieces.
    /// </summary>
    private static async Task SeedAsync(AlphaDbContext context, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var today = DateOnly.FromDateTime(now);

        if (!await context.Companies.AnyAsync(x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX", cancellationToken))
        {
            // Seed WIG index as a company
            context.Companies.Add(new AlphaCompany
            {
                Ticker = "WIG",
                Name = "WIG",
                Exchange = "GPW_INDEX",
                Currency = "PLN",
                EodhdSymbol = "WIG.INDX",
                ListingStatus = "ACTIVE",
                IsActiveUniverse = false,
                CreatedAt = now,
                UpdatedAt = now
            });

            // The listing needs the company's database Id, so the company is saved and read back
            // by ticker and exchange before the listing is built.
            await context.SaveChangesAsync(cancellationToken);

            var wigCompany = await context.Companies.SingleAsync(
                x => x.Ticker == "WIG" && x.Exchange == "GPW_INDEX",
                cancellationToken);

            // This row is not saved here. It is written by the next SaveChangesAsync on this
            // context, which is the first EnsureModelAsync call that inserts, or the final save if
            // every model already exists.
            context.ListingsPit.Add(new AlphaListingPit
            {
                CompanyId = wigCompany.Id,
                ListedFrom = new DateOnly(1991, 4, 16),
                ListedTo = null,
                Status = "LISTED",
                Source = "seed",
                IngestedAt = now,
                Quality = "OK",
                Confidence = 1.0
            });
        }

        // Models are keyed by name and version, so an entry that is already present keeps its
        // stored parameters even if the JSON below changes. Changed weights are seeded only under
        // a new version string.
        await EnsureModelAsync(context, "momentum_score", "v0.1.0",
            parametersJson: """{"weights":{"ret_20d":0.25,"ret_60d":0.25,"ret_120d":0.2,"ret_250d":0.15,"rs_wig_60":0.15}}""",
            featuresJson: """["ret_20d","ret_60d","ret_120d","ret_250d","rs_wig_60","ma50_ma200","dist_52w_high","volume_ratio_20"]""",
            status: "heuristic",
            createdAt: now,
            cancellationToken);

        await EnsureModelAsync(context, "risk_score", "v0.1.0",
            parametersJson: """{"weights":{"vol_20d":0.35,"max_dd_proxy":0.25,"liquidity":0.25,"leverage":0.15}}""",
            featuresJson: """["vol_20d","avg_turnover_20d","net_debt_ebitda"]""",
            status: "heuristic",
            createdAt: now,
            cancellationToken);

        await EnsureModelAsync(context, "fundamental_score", "v0.1.0",
            parametersJson: """{"note":"soft until PIT spike PASS","weights":{"growth":0.3,"acceleration":0.2,"quality":0.25,"margin":0.15,"balance":0.1}}""",
            featuresJson: """["revenue_growth","roe","net_margin","debt_equity"]""",
            status: "heuristic",
            createdAt: now,
            cancellationToken);

        await EnsureModelAsync(context, "alpha_score", "heuristic_v0",
            parametersJson: """{"w_momentum":0.45,"w_fundamental":0.35,"w_risk":0.20,"label":"Heurystyka — nie zwalidowany edge"}""",
            featuresJson: """["momentum_score","fundamental_score","risk_score"]""",
            status: "heuristic",
            createdAt: now,
            cancellationToken);

        await EnsureModelAsync(context, "opportunity_status", "v0.1.0",
            parametersJson: """{"thresholds":{"ignore_below":35,"watch_below":50,"analyze_below":65,"buy_zone_from":65,"min_confidence":0.4,"reduce_below":55,"exit_below":40,"require_liquidity":true}}""",
            featuresJson: """["momentum","confidence","liquidity","is_held","thesis_break"]""",
            status: "heuristic",
            createdAt: now,
            cancellationToken);

        // This runs only when the table has no filters at all, not merely no default one, so any
        // existing filter blocks this seed.
        if (!await context.UniverseFilters.AnyAsync(cancellationToken))
        {
            context.UniverseFilters.Add(new AlphaUniverseFilter
            {
                Name = "Main Market default (loose)",
                MinMarketCap = null,
                MinAvgTurnover = 50000,
                MinFreeFloat = null,
                ExcludeIlliquid = true,
                ParamsJson = """{"exchange":"GPW_MAIN"}""",
                IsDefault = true
            });
        }

        // The check looks for any active experiment, so an inactive one does not stop a new seed.
        if (!await context.Experiments.AnyAsync(x => x.IsActive, cancellationToken))
        {
            // The experiment refers to the universe filter by its name string, which must match
            // the Name of the filter seeded above. There is no Id link between them.
            context.Experiments.Add(new AlphaExperiment
            {
                Name = "20k → 100k (12m)",
                InitialCapital = 20000,
                TargetValue = 100000,
                StartDate = today,
                TargetDate = today.AddYears(1),
                MaxPositionSize = 0.25,
                MaxSectorExposure = 0.40,
                MaxPortfolioRisk = 0.35,
                MaxAcceptableDrawdown = 0.35,
                MaxRuinProbability = 0.15,
                RuinDefinitionJson = """{"type":"equity_below","value":10000}""",
                UniverseFilterJson = """{"name":"Main Market default (loose)"}""",
                CreatedAt = now,
                IsActive = true
            });
            // The experiment is saved before the portfolio so that it has an Id. The read-back by
            // IsActive matches only this row because none was active before, and SingleAsync would
            // throw if two were.
            await context.SaveChangesAsync(cancellationToken);

            var experiment = await context.Experiments.SingleAsync(x => x.IsActive, cancellationToken);
            if (!await context.PaperPortfolios.AnyAsync(x => x.ExperimentId == experiment.Id, cancellationToken))
            {
                // Starting cash equals the experiment's InitialCapital, which is 20000 here.
                context.PaperPortfolios.Add(new AlphaPaperPortfolio
                {
                    ExperimentId = experiment.Id,
                    Name = "Paper — eksperyment 20k",
                    Cash = experiment.InitialCapital,
                    CreatedAt = now,
                    UpdatedAt = now,
                    Status = "ACTIVE"
                });
            }
        }

        // This writes whatever is still pending: the filter when no experiment was added, the
        // portfolio, or the listing row when no model was inserted.
        await context.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsureModelAsync(
        AlphaDbContext context,
        string modelName,
        string version,
        string parametersJson,
        string featuresJson,
        string status,
        DateTime createdAt,
        CancellationToken cancellationToken)
    {
        // Existing entries are returned unchanged, whatever their status or parameters.
        if (await context.ModelRegistry.AnyAsync(x => x.ModelName == modelName && x.Version == version, cancellationToken))
        {
            return;
        }

        context.ModelRegistry.Add(new AlphaModelRegistryEntry
        {
            ModelName = modelName,
            Version = version,
            CreatedAt = createdAt,
            ParametersJson = parametersJson,
            FeaturesJson = featuresJson,
            Status = status,
            Notes = "Seed MVP T1"
        });

        // Each model is saved on its own, and that save also writes any other pending inserts on
        // the shared context.
        await context.SaveChangesAsync(cancellationToken);
    }
}
