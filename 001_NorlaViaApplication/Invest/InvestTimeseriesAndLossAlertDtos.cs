/*
 * Immutable records that carry investment timeseries data and position loss alert settings.
 * Timeseries come per portfolio as dated points, or across an account as date and value lists with
 * one dataset per portfolio. Loss alert settings can be overridden for each portfolio and
 * instrument.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestTimeseriesPoint(DateOnly Date, decimal Nav, decimal Pl, decimal Positions, decimal Cash);

public sealed record InvestTimeseriesResult(
    int PortfolioId,
    string Currency,
    int RangeDays,
    IReadOnlyList<InvestTimeseriesPoint> Points);

public sealed record InvestAccountTimeseriesDataset(
    int PortfolioId,
    string Label,
    IReadOnlyList<decimal> NavValues);

public sealed record InvestAccountTimeseriesResult(
    string Currency,
    int RangeDays,
    IReadOnlyList<DateOnly> Dates,
    IReadOnlyList<decimal> TotalNav,
    IReadOnlyList<decimal> TotalPl,
    IReadOnlyList<InvestAccountTimeseriesDataset> Datasets);

public sealed record PositionLossAlertSettingsDto(
    bool Enabled,
    decimal DefaultDropPct);

/// <summary>
/// DropPct is nullable, so an override can set Enabled while leaving the drop percentage unset.
/// </summary>
public sealed record PositionLossAlertOverrideDto(
    int PortfolioId,
    int InstrumentId,
    bool Enabled,
    decimal? DropPct);
