/*
 * Immutable records that pair a dashboard history series with a starting net worth breakdown by
 * asset category and a separate LastBonds amount.
 */
using NorlaVia.Application.Home;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Home;

internal sealed record NetWorthComponentSnapshot(
    decimal Cash,
    decimal Investments,
    decimal Bonds,
    decimal RealEstate,
    decimal Other);

internal sealed record NetWorthHistoryResult(
    DashboardHistorySeries History,
    NetWorthComponentSnapshot Start,
    decimal LastBonds);
