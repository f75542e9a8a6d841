/*
 * Immutable trade record with side as free text, an optional settlement date, whole-number
 * quantity, price, fee and currency.
 */
using System;

namespace NorlaVia.Application.Invest;

public sealed record InvestTransactionDraft(
    long? Id,
    int PortfolioId,
    int InstrumentId,
    string Side,
    DateOnly TradeDate,
    DateOnly? SettlementDate,
    long Qty,
    decimal Price,
    decimal Fee,
    string Currency,
    string? Note);
