/*
 * Immutable records with value equality that carry alpha-universe filter settings, per-company
 * screening results and filter edits.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaUniverseFilterSnapshot(
    long Id,
    string Name,
    double? MinMarketCap,
    double? MinAvgTurnover,
    double? MinFreeFloat,
    bool ExcludeIlliquid,
    bool IsDefault,
    string ParamsJson);

/// <summary>
/// One company's liquidity and size metrics with its screening outcome in Passed and RejectReason.
/// </summary>
public sealed record AlphaUniverseCompanyRow(
    long CompanyId,
    string Ticker,
    string Name,
    string Exchange,
    double? MarketCap,
    double? FreeFloat,
    double? AvgTurnover20d,
    double? AvgVolume20d,
    bool Passed,
    string RejectReason);

/// <summary>
/// Lacks Id, Name and IsDefault, so those cannot change through it.
/// </summary>
public sealed record AlphaUniverseFilterUpdate(
    double? MinMarketCap,
    double? MinAvgTurnover,
    double? MinFreeFloat,
    bool ExcludeIlliquid,
    string ParamsJson);
