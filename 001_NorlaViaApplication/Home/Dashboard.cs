/*
 * Immutable records carry dashboard figures as decimals, and DashboardOverview bundles a net
 * worth, a history series and read-only lists of structure segments, cashflow points and component
 * changes into one value.
 */
using System.Collections.Generic;

namespace NorlaVia.Application.Home;

public sealed record DashboardStructureSegment(
    string Key,
    string Label,
    decimal Value,
    decimal Share);

public sealed record DashboardCashflowPoint(
    string Label,
    decimal Income,
    decimal Expense,
    decimal Net);

/// <summary>
/// Percent is nullable, so a change can carry an absolute amount without any percentage.
/// </summary>
public sealed record DashboardComponentChange(
    string Key,
    string Label,
    decimal Start,
    decimal End,
    decimal Absolute,
    decimal? Percent);

public sealed record DashboardOverview(
    decimal NetWorth,
    decimal? ChangePercent,
    DashboardHistorySeries History,
    IReadOnlyList<DashboardStructureSegment> Structure,
    IReadOnlyList<DashboardCashflowPoint> CashflowMonths,
    IReadOnlyList<DashboardCashflowPoint> CashflowYear,
    IReadOnlyList<DashboardComponentChange> ChangeBreakdown);
