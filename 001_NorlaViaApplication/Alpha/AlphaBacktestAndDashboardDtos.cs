/*
 * Immutable records that carry a backtest request, a run's summary and a per-company score
 * dashboard, with no behaviour of their own.
 */
namespace NorlaVia.Application.Alpha;

/// <summary>
/// Defaults let callers name only the strategy and test window: NEXT_OPEN fills, official status,
/// top 10, no walk-forward, null cost model and training dates.
/// </summary>
public sealed record AlphaBacktestRunRequest(
    string StrategyName,
    DateOnly TestStart,
    DateOnly TestEnd,
    string FillAssumption = "NEXT_OPEN",
    string Status = "official",
    AlphaCostModelParams? CostModel = null,
    int TopK = 10,
    bool WalkForward = false,
    DateOnly? TrainStart = null,
    DateOnly? TrainEnd = null);

/// <summary>
/// Metrics and bias flags arrive as JSON strings that callers must parse.
/// </summary>
public sealed record AlphaBacktestRunSummary(
    long RunId,
    string StrategyName,
    string Status,
    string FillAssumption,
    string MetricsJson,
    string BiasFlagsJson,
    string ErrorMessage);

/// <summary>
/// Nullable scores and close keep a missing value distinct from zero.
/// </summary>
public sealed record AlphaCompanyDashboard(
    long CompanyId,
    string Ticker,
    string Name,
    string Sector,
    double? LastClose,
    double? MomentumScore,
    double? FundamentalScore,
    double? RiskScore,
    double? AlphaScore,
    string OpportunityStatus,
    string MomentumExplain,
    string FundamentalExplain,
    string RiskExplain,
    string AlphaExplain,
    string ProbabilitySummary,
    string DataQuality,
    string Message);
