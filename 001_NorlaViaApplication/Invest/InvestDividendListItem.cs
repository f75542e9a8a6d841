/*
 * Immutable, flattened dividend row that keeps portfolio and instrument ids beside their display
 * names, symbol and amounts.
 */
using System;

namespace NorlaVia.Application.Invest;

public sealed record InvestDividendListItem(
    long Id,
    int PortfolioId,
    string PortfolioName,
    int InstrumentId,
    string Symbol,
    string InstrumentName,
    DateOnly PayDate,
    decimal Gross,
    decimal Tax,
    decimal Net,
    string Currency);
