/*
 * Maps the domain entity classes to database tables for Entity Framework Core and gives the rest
 * of the program one set property per table to query and save through. When EF Core builds the
 * model it calls OnModelCreating, which hands each of the twenty-one entity types to its own
 * static Configure method. Each method sets the table name, the primary key, string column
 * lengths, required columns and indexes. The unique indexes make the database reject a duplicate
 * row when changes are saved, so they define what counts as "the same" price bar, fundamental,
 * feature, score or watermark.
 */
using NorlaVia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// The caller builds the options, so the database provider and connection string are chosen outside
/// this class, and the options are passed straight to the base DbContext.
/// </summary>
public sealed class AlphaDbContext(DbContextOptions<AlphaDbContext> options) : DbContext(options)
{
    /// <summary>
    /// A const is copied into every assembly that reads it at compile time, so those assemblies
    /// must be rebuilt to see a new value.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read instead of holding a field. It therefore
    /// has no setter, and the context does not need to assign these properties itself.
    /// </summary>
    public DbSet<AlphaCompany> Companies => Set<AlphaCompany>();
    public DbSet<AlphaListingPit> ListingsPit => Set<AlphaListingPit>();
    public DbSet<AlphaOhlcvBar> OhlcvBars => Set<AlphaOhlcvBar>();
    public DbSet<AlphaFundamentalPit> FundamentalsPit => Set<AlphaFundamentalPit>();
    public DbSet<AlphaFeature> Features => Set<AlphaFeature>();
    public DbSet<AlphaModelRegistryEntry> ModelRegistry => Set<AlphaModelRegistryEntry>();
    public DbSet<AlphaScore> Scores => Set<AlphaScore>();
    public DbSet<AlphaOpportunityStatus> OpportunityStatuses => Set<AlphaOpportunityStatus>();
    public DbSet<AlphaExperiment> Experiments => Set<AlphaExperiment>();
    public DbSet<AlphaPaperPortfolio> PaperPortfolios => Set<AlphaPaperPortfolio>();
    public DbSet<AlphaPaperPosition> PaperPositions => Set<AlphaPaperPosition>();
    public DbSet<AlphaPaperFill> PaperFills => Set<AlphaPaperFill>();
    public DbSet<AlphaPaperCashLedgerEntry> PaperCashLedger => Set<AlphaPaperCashLedgerEntry>();
    public DbSet<AlphaDecisionJournalEntry> DecisionJournal => Set<AlphaDecisionJournalEntry>();
    public DbSet<AlphaBacktestRun> BacktestRuns => Set<AlphaBacktestRun>();
    public DbSet<AlphaBacktestEquityPoint> BacktestEquity => Set<AlphaBacktestEquityPoint>();
    public DbSet<AlphaBacktestTrade> BacktestTrades => Set<AlphaBacktestTrade>();
    public DbSet<AlphaMonteCarloRun> MonteCarloRuns => Set<AlphaMonteCarloRun>();
    public DbSet<AlphaIngestWatermark> IngestWatermarks => Set<AlphaIngestWatermark>();
    public DbSet<AlphaUniverseFilter> UniverseFilters => Set<AlphaUniverseFilter>();
    public DbSet<AlphaSchemaMeta> SchemaMeta => Set<AlphaSchemaMeta>();

    /// <summary>
    /// EF Core caches the built model per context type, so this normally runs once and not per
    /// instance. Each Configure call touches only its own entity, so their order does not matter.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ConfigureCompany(modelBuilder.Entity<AlphaCompany>());
        ConfigureListing(modelBuilder.Entity<AlphaListingPit>());
        ConfigureOhlcv(modelBuilder.Entity<AlphaOhlcvBar>());
        ConfigureFundamental(modelBuilder.Entity<AlphaFundamentalPit>());
        ConfigureFeature(modelBuilder.Entity<AlphaFeature>());
        ConfigureModelRegistry(modelBuilder.Entity<AlphaModelRegistryEntry>());
        ConfigureScore(modelBuilder.Entity<AlphaScore>());
        ConfigureOpportunityStatus(modelBuilder.Entity<AlphaOpportunityStatus>());
        ConfigureExperiment(modelBuilder.Entity<AlphaExperiment>());
        ConfigurePaperPortfolio(modelBuilder.Entity<AlphaPaperPortfolio>());
        ConfigurePaperPosition(modelBuilder.Entity<AlphaPaperPosition>());
        ConfigurePaperFill(modelBuilder.Entity<AlphaPaperFill>());
        ConfigurePaperCash(modelBuilder.Entity<AlphaPaperCashLedgerEntry>());
        ConfigureJournal(modelBuilder.Entity<AlphaDecisionJournalEntry>());
        ConfigureBacktestRun(modelBuilder.Entity<AlphaBacktestRun>());
        ConfigureBacktestEquity(modelBuilder.Entity<AlphaBacktestEquityPoint>());
        ConfigureBacktestTrade(modelBuilder.Entity<AlphaBacktestTrade>());
        ConfigureMonteCarlo(modelBuilder.Entity<AlphaMonteCarloRun>());
        ConfigureWatermark(modelBuilder.Entity<AlphaIngestWatermark>());
        ConfigureUniverseFilter(modelBuilder.Entity<AlphaUniverseFilter>());
        ConfigureSchemaMeta(modelBuilder.Entity<AlphaSchemaMeta>());
    }

    /// <summary>
    /// Strings get explicit maximum lengths, which become sized columns on providers that support
    /// them. Properties without IsRequired keep whatever requiredness the entity's own nullability
    /// implies.
    /// </summary>
    private static void ConfigureCompany(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaCompany> entity)
    {
        entity.ToTable("alpha_companies");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Ticker).HasMaxLength(32).IsRequired();
        entity.Property(x => x.Isin).HasMaxLength(12);
        entity.Property(x => x.Name).HasMaxLength(200).IsRequired();
        entity.Property(x => x.Sector).HasMaxLength(120);
        entity.Property(x => x.Industry).HasMaxLength(120);
        entity.Property(x => x.Exchange).HasMaxLength(32).IsRequired();
        entity.Property(x => x.Currency).HasMaxLength(3).IsRequired();
        entity.Property(x => x.EodhdSymbol).HasMaxLength(40);
        entity.Property(x => x.StooqTicker).HasMaxLength(40);
        entity.Property(x => x.ListingStatus).HasMaxLength(32).IsRequired();
        // A ticker is unique only within its exchange. For example, (X, ABC) and (Y, ABC) can both
        // be stored, but a second (X, ABC) fails at SaveChanges.
        entity.HasIndex(x => new { x.Exchange, x.Ticker }).IsUnique();
        // These lookup indexes are not unique, so several companies may share an ISIN or EODHD
        // symbol value.
        entity.HasIndex(x => x.Isin);
        entity.HasIndex(x => x.EodhdSymbol);
    }

    private static void ConfigureListing(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaListingPit> entity)
    {
        entity.ToTable("alpha_listings_pit");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
        entity.Property(x => x.Source).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Quality).HasMaxLength(16).IsRequired();
        // This index is not unique, so one company can have several listing rows with the same
        // ListedFrom. It speeds up finding a company's listings by start date.
        entity.HasIndex(x => new { x.CompanyId, x.ListedFrom });
    }

    private static void ConfigureOhlcv(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaOhlcvBar> entity)
    {
        entity.ToTable("alpha_ohlcv");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Interval).HasMaxLength(8).IsRequired();
        entity.Property(x => x.Source).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Quality).HasMaxLength(16).IsRequired();
        // One bar per company, date, interval and source. Two sources may each store a bar for the
        // same company and day, but the same source repeating an interval on that date is
        // rejected.
        entity.HasIndex(x => new { x.CompanyId, x.BarDate, x.Interval, x.Source }).IsUnique();
        // This second index covers lookups by company and date across all intervals and sources.
        entity.HasIndex(x => new { x.CompanyId, x.BarDate });
    }

    private static void ConfigureFundamental(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaFundamentalPit> entity)
    {
        entity.ToTable("alpha_fundamentals_pit");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.FiscalPeriod).HasMaxLength(16).IsRequired();
        entity.Property(x => x.PeriodType).HasMaxLength(8).IsRequired();
        entity.Property(x => x.Currency).HasMaxLength(3).IsRequired();
        entity.Property(x => x.Source).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Quality).HasMaxLength(16).IsRequired();
        // Because AvailableAt and Revision are part of the key, a restated fiscal period is added
        // as a new row instead of replacing the old one. A later AvailableAt or a different
        // Revision for the same period and source is accepted, while an exact repeat is rejected.
        entity.HasIndex(x => new { x.CompanyId, x.FiscalPeriod, x.AvailableAt, x.Source, x.Revision }).IsUnique();
        // Supports point-in-time queries that pick a company's fundamentals known by a given
        // AvailableAt.
        entity.HasIndex(x => new { x.CompanyId, x.AvailableAt });
    }

    private static void ConfigureFeature(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaFeature> entity)
    {
        entity.ToTable("alpha_features");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.FeatureName).HasMaxLength(64).IsRequired();
        entity.Property(x => x.ModelVersion).HasMaxLength(32).IsRequired();
        entity.Property(x => x.Source).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Quality).HasMaxLength(16).IsRequired();
        // Recomputing a feature under a new ModelVersion adds rows, while rewriting the same
        // company, date, name and version must update the existing row.
        entity.HasIndex(x => new { x.CompanyId, x.AsOfDate, x.FeatureName, x.ModelVersion }).IsUnique();
        // Serves cross-company reads of one feature on one date.
        entity.HasIndex(x => new { x.AsOfDate, x.FeatureName });
    }

    private static void ConfigureModelRegistry(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaModelRegistryEntry> entity)
    {
        entity.ToTable("alpha_model_registry");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.ModelName).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Version).HasMaxLength(32).IsRequired();
        // Required with no maximum length, so the JSON columns use the provider's unbounded text
        // type.
        entity.Property(x => x.ParametersJson).IsRequired();
        entity.Property(x => x.FeaturesJson).IsRequired();
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
        // Each model name may register a given version only once.
        entity.HasIndex(x => new { x.ModelName, x.Version }).IsUnique();
    }

    private static void ConfigureScore(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaScore> entity)
    {
        entity.ToTable("alpha_scores");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.ScoreType).HasMaxLength(32).IsRequired();
        entity.Property(x => x.ExplanationJson).IsRequired();
        entity.Property(x => x.Source).HasMaxLength(64).IsRequired();
        entity.Property(x => x.Quality).HasMaxLength(16).IsRequired();
        // ModelRegistryId is part of the uniqueness, so the same score type on the same date can
        // be stored once per registered model.
        entity.HasIndex(x => new { x.CompanyId, x.AsOfDate, x.ScoreType, x.ModelRegistryId }).IsUnique();
        // Serves reads of one score type for all companies on a date.
        entity.HasIndex(x => new { x.AsOfDate, x.ScoreType });
    }

    private static void ConfigureOpportunityStatus(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaOpportunityStatus> entity)
    {
        entity.ToTable("alpha_opportunity_status");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
        entity.Property(x => x.RuleVersion).HasMaxLength(32).IsRequired();
        // One status per company and date for each rule version, so rerunning under a new
        // RuleVersion adds rows alongside the old ones.
        entity.HasIndex(x => new { x.CompanyId, x.AsOfDate, x.RuleVersion }).IsUnique();
    }

    private static void ConfigureExperiment(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaExperiment> entity)
    {
        entity.ToTable("alpha_experiments");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Name).HasMaxLength(120).IsRequired();
        // Besides its key, this table has no indexes, so lookups by other columns scan it.
        entity.Property(x => x.RuinDefinitionJson).IsRequired();
        entity.Property(x => x.UniverseFilterJson).IsRequired();
    }

    private static void ConfigurePaperPortfolio(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaPaperPortfolio> entity)
    {
        entity.ToTable("alpha_paper_portfolios");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Name).HasMaxLength(120).IsRequired();
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
        // A non-unique index, so an experiment can own several paper portfolios.
        entity.HasIndex(x => x.ExperimentId);
    }

    private static void ConfigurePaperPosition(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaPaperPosition> entity)
    {
        entity.ToTable("alpha_paper_positions");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
        // Not unique, so a portfolio may hold more than one position row for the same company.
        entity.HasIndex(x => new { x.PortfolioId, x.CompanyId });
    }

    private static void ConfigurePaperFill(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaPaperFill> entity)
    {
        entity.ToTable("alpha_paper_fills");
        entity.HasKey(x => x.Id);
        // Side is capped at 8 characters, like the Side column of backtest trades.
        entity.Property(x => x.Side).HasMaxLength(8).IsRequired();
        entity.Property(x => x.SignalSnapshotJson).IsRequired();
        // Fills and cash ledger entries are indexed by PortfolioId only, for reading everything
        // that belongs to one portfolio.
        entity.HasIndex(x => x.PortfolioId);
    }

    private static void ConfigurePaperCash(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaPaperCashLedgerEntry> entity)
    {
        entity.ToTable("alpha_paper_cash_ledger");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.EntryType).HasMaxLength(32).IsRequired();
        entity.HasIndex(x => x.PortfolioId);
    }

    private static void ConfigureJournal(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaDecisionJournalEntry> entity)
    {
        entity.ToTable("alpha_decision_journal");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.DecisionType).HasMaxLength(32).IsRequired();
        entity.Property(x => x.ThesisJson).IsRequired();
        entity.Property(x => x.ModelVersionsJson).IsRequired();
        // Two separate single-column indexes, one for a company's history and one for time-range
        // reads across companies.
        entity.HasIndex(x => x.CompanyId);
        entity.HasIndex(x => x.DecisionTs);
    }

    private static void ConfigureBacktestRun(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaBacktestRun> entity)
    {
        entity.ToTable("alpha_backtest_runs");
        // Runs are found by key only. Equity points and trades refer to them through RunId.
        entity.HasKey(x => x.Id);
        entity.Property(x => x.StrategyName).HasMaxLength(64).IsRequired();
        entity.Property(x => x.StrategyVersion).HasMaxLength(32).IsRequired();
        entity.Property(x => x.UniverseFilterJson).IsRequired();
        entity.Property(x => x.CostModelJson).IsRequired();
        entity.Property(x => x.FillAssumption).HasMaxLength(32).IsRequired();
        entity.Property(x => x.ParamsJson).IsRequired();
        entity.Property(x => x.BenchmarkTicker).HasMaxLength(32).IsRequired();
        entity.Property(x => x.BiasFlagsJson).IsRequired();
        entity.Property(x => x.Status).HasMaxLength(32).IsRequired();
    }

    private static void ConfigureBacktestEquity(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaBacktestEquityPoint> entity)
    {
        entity.ToTable("alpha_backtest_equity");
        entity.HasKey(x => x.Id);
        // At most one equity point per bar date in each run, so writing a date twice in one run
        // fails.
        entity.HasIndex(x => new { x.RunId, x.BarDate }).IsUnique();
    }

    private static void ConfigureBacktestTrade(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaBacktestTrade> entity)
    {
        entity.ToTable("alpha_backtest_trades");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Side).HasMaxLength(8).IsRequired();
        // Not unique, since a run can record many trades.
        entity.HasIndex(x => x.RunId);
    }

    private static void ConfigureMonteCarlo(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaMonteCarloRun> entity)
    {
        entity.ToTable("alpha_monte_carlo_runs");
        entity.HasKey(x => x.Id);
        // ParamsHash is capped at 64 characters. Only ExperimentId is indexed for this table.
        entity.Property(x => x.ParamsHash).HasMaxLength(64).IsRequired();
        entity.Property(x => x.ParamsJson).IsRequired();
        entity.Property(x => x.ResultJson).IsRequired();
        entity.Property(x => x.ModelVersion).HasMaxLength(32).IsRequired();
        entity.HasIndex(x => x.ExperimentId);
    }

    private static void ConfigureWatermark(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaIngestWatermark> entity)
    {
        entity.ToTable("alpha_ingest_watermarks");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.FeedName).HasMaxLength(64).IsRequired();
        entity.Property(x => x.ScopeKey).HasMaxLength(64).IsRequired();
        // The watermark is kept as text up to 128 characters, so any position marker that fits as
        // a string can be stored.
        entity.Property(x => x.Watermark).HasMaxLength(128).IsRequired();
        // One watermark per feed and scope, so advancing it means updating the existing row, not
        // inserting a new one.
        entity.HasIndex(x => new { x.FeedName, x.ScopeKey }).IsUnique();
    }

    private static void ConfigureUniverseFilter(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaUniverseFilter> entity)
    {
        entity.ToTable("alpha_universe_filters");
        entity.HasKey(x => x.Id);
        // Filters have only a required name and a key, with no index on Name.
        entity.Property(x => x.Name).HasMaxLength(120).IsRequired();
    }

    private static void ConfigureSchemaMeta(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AlphaSchemaMeta> entity)
    {
        entity.ToTable("alpha_schema_meta");
        // The string Key itself is the primary key, with no surrogate Id. Its 64-character limit
        // therefore applies to the key column, and each key holds one required Value of up to 256
        // characters.
        entity.HasKey(x => x.Key);
        entity.Property(x => x.Key).HasMaxLength(64);
        entity.Property(x => x.Value).HasMaxLength(256).IsRequired();
    }
}
