/*
 * Immutable records for per-symbol market data: one daily price bar and one fundamentals snapshot,
 * each stamped with a UTC availability time and feed metadata.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorlaVia.Application.Alpha;

/// <summary>
/// The four prices are required, while adjusted close, volume and turnover may be null.
/// </summary>
public sealed record AlphaDailyBar(
    string Symbol,
    DateOnly BarDate,
    double Open,
    double High,
    double Low,
    double Close,
    double? AdjClose,
    double? Volume,
    double? Turnover,
    DateTime AvailableAtUtc,
    AlphaFeedMeta Meta
);

/// <summary>
/// The source text is kept in RawJson next to the parsed figures, any of which may be null.
/// </summary>
public sealed record AlphaFundamentalSnapshot(
    string Symbol,
    string FiscalPeriod,
    DateOnly PeriodEnd,
    DateTime AvailableAtUtc,
    string PeriodType,
    string Currency,
    double? Revenue,
    double? Ebitda,
    double? Ebit,
    double? NetIncome,
    double? Eps,
    double? OperatingCashFlow,
    double? FreeCashFlow,
    double? Cash,
    double? Debt,
    double? NetDebt,
    double? Equity,
    double? Assets,
    double? Capex,
    double? SharesOut,
    string RawJson,
    AlphaFeedMeta Meta
);
