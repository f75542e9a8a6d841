/*
 * Defines the year-and-month range query, the change metrics and the line items used for monthly
 * status figures.
 */
namespace NorlaVia.Application.Finance;

public sealed record MonthlyStatusQuery(
    int FromYear,
    int FromMonth,
    int ToYear,
    int ToMonth);

public sealed record MonthlyStatusMetricDelta(
    decimal Absolute,
    decimal? Percent,
    string Direction);

public sealed record MonthlyStatusLineItem(
    int Id,
    string Name,
    string Type,
    string TypeLabel,
    decimal Value,
    decimal? Positions = null,
    decimal? Cash = null);
