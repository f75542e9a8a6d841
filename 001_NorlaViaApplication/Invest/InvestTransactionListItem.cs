/*
 * Immutable record for one trade row, pairing portfolio and instrument ids with their names; Qty
 * is whole-number.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestTransactionListItem(
    long Id,
    int PortfolioId,
    string PortfolioName,
    int InstrumentId,
    string Symbol,
    string InstrumentName,
    string Side,
    DateOnly TradeDate,
    long Qty,
    decimal Price,
    decimal Fee,
    string Currency);
