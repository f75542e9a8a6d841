/*
 * Immutable records that hand a paper portfolio's state to callers: cash, holdings value, NAV,
 * risk limits, drawdown and one position row per company.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaPaperPositionRow(long CompanyId, string Ticker, string Name, string Sector, double Qty, double AvgPrice, double MarkPrice, double MarketValue, double Weight);

/// <summary>
/// Positions is exposed only as a read-only list, and Message carries text alongside the figures.
/// </summary>
public sealed record AlphaPaperSnapshot(long PortfolioId, long ExperimentId, string PortfolioName, double Cash, double PositionsValue, double Nav, double InitialCapital, double MaxPositionSize, double MaxSectorExposure, double MaxAcceptableDrawdown, double PeakNav, double Drawdown, IReadOnlyList<AlphaPaperPositionRow> Positions, string Message);
