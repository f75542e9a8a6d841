/*
 * Declares the data classes of the Alpha Lab module: the company universe and its point-in-time
 * listings, price bars, fundamentals, features and scores, a model registry, experiments with
 * paper portfolios and their cash ledger, a decision journal, backtests and Monte Carlo runs. The
 * classes hold no behavior and refer to each other only through long key fields such as CompanyId,
 * PortfolioId, ExperimentId and RunId. The listing, bar, fundamental, feature and score types
 * share a tail of Source, IngestedAt, Quality and Confidence, and all but the listing type add an
 * AvailableAt timestamp beside their own business date. Amounts here are double, not decimal.
 */
namespace NorlaVia.Domain.Entities;

// === Alpha Lab module ===

public sealed class AlphaCompany
{
    public long Id { get; set; }
    public required string Ticker { get; set; }
    public string? Isin { get; set; }
    public required string Name { get; set; }
    public string? Sector { get; set; }
    public string? Industry { get; set; }
    public required string Exchange { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// EodhdSymbol and StooqTicker are optional per-source symbols kept beside the required Ticker,
    /// so a company can exist before any source mapping is filled in.
    /// </summary>
    public string? EodhdSymbol { get; set; }     // 'WDI.WAR'
    public string? StooqTicker { get; set; }     // 'wdi.pl'
    /// <summary>
    /// Unlike the long keys used elsewhere in this module, this is a nullable int; null means the
    /// company has no such mapping.
    /// </summary>
    public int? HfInstrumentId { get; set; }     // mapping do TSL
    /// <summary>
    /// The size and liquidity figures are nullable and not computed here, so any filter reading
    /// them must decide how to treat a missing value.
    /// </summary>
    public double? MarketCap { get; set; }
    public double? FreeFloat { get; set; }
    public double? AvgTurnover20d { get; set; }
    public double? AvgVolume20d { get; set; }
    public required string ListingStatus { get; set; }
    public bool IsActiveUniverse { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt have no initializer, so a new instance holds DateTime.MinValue until
    /// the creating code assigns them; the same holds for every non-nullable timestamp in this
    /// module.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Point-in-time spółki WIG (index membership) — żeby handel nie opierał się na obecnym składzie indeksu (survivorship bias).</summary>
public sealed class AlphaListingPit
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public DateOnly ListedFrom { get; set; }
    /// <summary>
    /// ListedFrom is always set while ListedTo may be null, so one row can describe a listing
    /// interval with no end date.
    /// </summary>
    public DateOnly? ListedTo { get; set; }
    public required string Status { get; set; }  // active/quoted/suspended/delisted/merged_out/failed
    public string? IndexMembershipsJson { get; set; }  // {"wig":true,"mwig":false,...}
    public required string Source { get; set; }
    public DateTime IngestedAt { get; set; }
    public required string Quality { get; set; }
    /// <summary>
    /// Confidence is an optional double with no range enforced here; Quality, by contrast, must
    /// always be supplied.
    /// </summary>
    public double? Confidence { get; set; }
}

public sealed class AlphaOhlcvBar
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public DateOnly BarDate { get; set; }
    public required string Interval { get; set; }  // '1d'
    /// <summary>
    /// Open, High, Low and Close are non-nullable and default to 0, while AdjClose, Volume and
    /// Turnover may be left null.
    /// </summary>
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double? AdjClose { get; set; }
    public double? Volume { get; set; }
    public double? Turnover { get; set; }
    /// <summary>
    /// AvailableAt is a full timestamp kept apart from the BarDate calendar day and from
    /// IngestedAt; nothing here ties the three together.
    /// </summary>
    public DateTime AvailableAt { get; set; }
    public required string Source { get; set; }
    public DateTime IngestedAt { get; set; }
    public required string Quality { get; set; }
    public double? Confidence { get; set; }
}

public sealed class AlphaFundamentalPit
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public required string FiscalPeriod { get; set; }
    public DateOnly PeriodEnd { get; set; }
    public DateTime AvailableAt { get; set; }
    public required string PeriodType { get; set; }  // annual|quarterly|ttm
    public required string Currency { get; set; }
    public double? Revenue { get; set; }
    public double? Ebitda { get; set; }
    public double? Ebit { get; set; }
    public double? NetIncome { get; set; }
    public double? Eps { get; set; }
    public double? OperatingCashFlow { get; set; }
    public double? FreeCashFlow { get; set; }
    public double? Cash { get; set; }
    public double? Debt { get; set; }
    /// <summary>
    /// NetDebt is stored as its own value rather than derived from Cash and Debt, so all three can
    /// disagree if written separately.
    /// </summary>
    public double? NetDebt { get; set; }
    public double? Equity { get; set; }
    public double? Assets { get; set; }
    public double? Capex { get; set; }
    public double? SharesOut { get; set; }
    public string? RawJson { get; set; }
    /// <summary>
    /// Revision starts at 1 through the initializer; IsSuperseded and SupersededById are plain
    /// fields set independently, with SupersededById typed like Id so it can hold another row's
    /// key.
    /// </summary>
    public int Revision { get; set; } = 1;
    public bool IsSuperseded { get; set; }
    public long? SupersededById { get; set; }
    public required string Source { get; set; }
    public DateTime IngestedAt { get; set; }
    public required string Quality { get; set; }
    public double? Confidence { get; set; }
}

public sealed class AlphaFeature
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public DateOnly AsOfDate { get; set; }
    /// <summary>
    /// Features are stored long-form: each row holds one named value for one company and date, so a
    /// full feature set for a date spans several rows.
    /// </summary>
    public required string FeatureName { get; set; }
    public double? FeatureValue { get; set; }
    public DateTime AvailableAt { get; set; }
    /// <summary>
    /// The model is named by a free-text version string here, whereas AlphaScore points at a
    /// registry row through a numeric ModelRegistryId.
    /// </summary>
    public required string ModelVersion { get; set; }
    public required string Source { get; set; }
    public DateTime IngestedAt { get; set; }
    public required string Quality { get; set; }
    public double? Confidence { get; set; }
}

public sealed class AlphaModelRegistryEntry
{
    public long Id { get; set; }
    public required string ModelName { get; set; }
    public required string Version { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string ParametersJson { get; set; }
    public required string FeaturesJson { get; set; }
    public DateOnly? TrainingPeriodStart { get; set; }
    public DateOnly? TrainingPeriodEnd { get; set; }
    public string? TestResultsJson { get; set; }
    public required string Status { get; set; }  // draft|candidate|approved|deployed|retired
    public string? Notes { get; set; }
}

public sealed class AlphaScore
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public DateOnly AsOfDate { get; set; }
    public required string ScoreType { get; set; }  // fundamental|risk|quality|support|total
    public double ScoreValue { get; set; }
    public required string ExplanationJson { get; set; }
    public long ModelRegistryId { get; set; }
    public DateTime AvailableAt { get; set; }
    public required string Source { get; set; }
    public DateTime IngestedAt { get; set; }
    public required string Quality { get; set; }
    public double? Confidence { get; set; }
}

public sealed class AlphaOpportunityStatus
{
    public long Id { get; set; }
    public long CompanyId { get; set; }
    public DateOnly AsOfDate { get; set; }
    /// <summary>
    /// Status is free text paired with RuleVersion; no allowed values are declared for it here.
    /// </summary>
    public required string Status { get; set; }
    public required string RuleVersion { get; set; }
    public string? ReasonJson { get; set; }
    public DateTime IngestedAt { get; set; }
}

public sealed class AlphaExperiment
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public double InitialCapital { get; set; }
    public double TargetValue { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly TargetDate { get; set; }
    /// <summary>
    /// The limits are plain doubles with no unit or bounds declared here, so their scale is set by
    /// whoever reads and writes them.
    /// </summary>
    public double MaxPositionSize { get; set; }
    public double MaxSectorExposure { get; set; }
    public double MaxPortfolioRisk { get; set; }
    public double MaxAcceptableDrawdown { get; set; }
    public double MaxRuinProbability { get; set; }
    public required string RuinDefinitionJson { get; set; }
    /// <summary>
    /// The universe filter is stored as JSON here, while AlphaUniverseFilter keeps similar
    /// thresholds as typed columns.
    /// </summary>
    public required string UniverseFilterJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; }
}

public sealed class AlphaPaperPortfolio
{
    public long Id { get; set; }
    public long ExperimentId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Under the ledger rule, entries of +10000 allocation, -2500 trade_buy and +40 dividend give
    /// Cash 7540, so this field has to change in step with each new ledger entry.
    /// </summary>
    public double Cash { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public required string Status { get; set; }
}

public sealed class AlphaPaperPosition
{
    public long Id { get; set; }
    public long PortfolioId { get; set; }
    public long CompanyId { get; set; }
    public double Qty { get; set; }
    public double AvgPrice { get; set; }
    public DateTime OpenedAt { get; set; }
    public string? ThesisJson { get; set; }
    public required string Status { get; set; }
}

public sealed class AlphaPaperFill
{
    public long Id { get; set; }
    public long PortfolioId { get; set; }
    public long CompanyId { get; set; }
    /// <summary>
    /// Side is a free string and Fee is kept apart from Price and Qty, so the cash effect of a fill
    /// is left to the code that books it.
    /// </summary>
    public required string Side { get; set; }
    public double Qty { get; set; }
    public double Price { get; set; }
    public double Fee { get; set; }
    public DateTime FilledAt { get; set; }
    public required string SignalSnapshotJson { get; set; }
    public string? Note { get; set; }
}

/// <summary>Jawna historia rozliczeń kasy paper-portfela — każda operacja na `Cash` (przydział/trade/dywidenda) zostawia wpis, z którego kasa = Σ kwot (inwariant + odtwarzalny audit trail).</summary>
public sealed class AlphaPaperCashLedgerEntry
{
    public long Id { get; set; }
    public long PortfolioId { get; set; }
    public DateOnly EntryDate { get; set; }
    /// <summary>allocation | trade_buy | trade_sell | dividend | correction</summary>
    public required string EntryType { get; set; }
    /// <summary>dodatnia = kasa rośnie, ujemna = maleje</summary>
    public double Amount { get; set; }
    /// <summary>
    /// Typed like AlphaPaperFill.Id; entries not tied to a fill leave it null.
    /// </summary>
    public long? RefFillId { get; set; }
    public string? Note { get; set; }
}

public sealed class AlphaDecisionJournalEntry
{
    public long Id { get; set; }
    /// <summary>
    /// PortfolioId is nullable, so a decision can be journaled for a company without belonging to
    /// any paper portfolio.
    /// </summary>
    public long? PortfolioId { get; set; }
    public long CompanyId { get; set; }
    public DateTime DecisionTs { get; set; }
    public required string DecisionType { get; set; }  // buy|hold|wait|avoid|exit|rotate|no_trade
    public double? Price { get; set; }
    public required string ThesisJson { get; set; }
    public double? ExpectedReturn { get; set; }
    public string? ProbabilityJson { get; set; }
    public string? RiskJson { get; set; }
    public string? CatalystJson { get; set; }
    public required string ModelVersionsJson { get; set; }
    /// <summary>
    /// DataAsOf records a timestamp separate from DecisionTs; the two are not linked by anything in
    /// this class.
    /// </summary>
    public DateTime DataAsOf { get; set; }
    /// <summary>
    /// ClosedAt and every field after it are nullable, so a journal entry can be saved open and
    /// completed later.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public string? ResultJson { get; set; }
    public bool? ThesisCorrect { get; set; }
    public bool? TimingCorrect { get; set; }
    public string? MistakeType { get; set; }
    public string? Lessons { get; set; }
}

public sealed class AlphaBacktestRun
{
    public long Id { get; set; }
    public required string StrategyName { get; set; }
    public required string StrategyVersion { get; set; }
    public long? ModelRegistryId { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    /// <summary>
    /// Training dates and the registry link are optional, while TestStart and TestEnd are always
    /// required.
    /// </summary>
    public DateOnly? TrainStart { get; set; }
    public DateOnly? TrainEnd { get; set; }
    public DateOnly TestStart { get; set; }
    public DateOnly TestEnd { get; set; }
    public required string UniverseFilterJson { get; set; }
    public required string CostModelJson { get; set; }
    public required string FillAssumption { get; set; }
    public required string ParamsJson { get; set; }
    public string? MetricsJson { get; set; }
    public required string BenchmarkTicker { get; set; }
    public required string BiasFlagsJson { get; set; }
    public required string Status { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class AlphaBacktestEquityPoint
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public DateOnly BarDate { get; set; }
    public double Equity { get; set; }
    public double Cash { get; set; }
    /// <summary>
    /// Drawdown is stored per point beside Equity rather than recomputed from the series.
    /// </summary>
    public double Drawdown { get; set; }
    public double BenchmarkEquity { get; set; }
}

public sealed class AlphaBacktestTrade
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public long CompanyId { get; set; }
    public required string Side { get; set; }
    public double Qty { get; set; }
    public double Price { get; set; }
    public double Fee { get; set; }
    public DateOnly TradeDate { get; set; }
    public string? SignalJson { get; set; }
}

public sealed class AlphaMonteCarloRun
{
    public long Id { get; set; }
    public long? PortfolioId { get; set; }
    public long ExperimentId { get; set; }
    public DateTime AsOf { get; set; }
    public int NPaths { get; set; }
    /// <summary>
    /// NPaths and Seed are stored with ParamsHash and ParamsJson, which keeps the inputs of each
    /// run alongside its result.
    /// </summary>
    public int Seed { get; set; }
    public required string ParamsHash { get; set; }
    public required string ParamsJson { get; set; }
    public required string ResultJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string ModelVersion { get; set; }
}

public sealed class AlphaIngestWatermark
{
    public long Id { get; set; }
    public required string FeedName { get; set; }
    public required string ScopeKey { get; set; }
    /// <summary>
    /// Watermark is a string, so any position format fits; FeedName and ScopeKey together name what
    /// it belongs to.
    /// </summary>
    public required string Watermark { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class AlphaUniverseFilter
{
    public long Id { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Each threshold is nullable and independent of ExcludeIlliquid; extra settings go into
    /// ParamsJson.
    /// </summary>
    public double? MinMarketCap { get; set; }
    public double? MinAvgTurnover { get; set; }
    public double? MinFreeFloat { get; set; }
    public bool ExcludeIlliquid { get; set; }
    public string? ParamsJson { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>Wersja schematu modułu Alpha Lab (klucz-wartość) — checkpoint resume migracji (`schema_version`).</summary>
public sealed class AlphaSchemaMeta
{
    public required string Key { get; set; }
    public required string Value { get; set; }
}
