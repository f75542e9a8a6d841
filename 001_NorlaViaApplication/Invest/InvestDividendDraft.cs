/*
 * Immutable record for one dividend payment, with optional id, quantity and note, plus gross, tax
 * and net amounts.
 */
using System;

namespace NorlaVia.Application.Invest;

public sealed record InvestDividendDraft(
    long? Id,
    int PortfolioId,
    int InstrumentId,
    DateOnly PayDate,
    long? Qty,
    decimal Gross,
    decimal Tax,
    decimal Net,
    string Currency,
    string? Note);
