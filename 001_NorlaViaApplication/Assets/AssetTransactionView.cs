/*
 * Immutable record of one transaction linked to an asset; its payee, description and category may
 * be null.
 */
using System;

namespace NorlaVia.Application.Assets;

public sealed record AssetLinkedTransaction(
    long Id,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Currency,
    string? Payee,
    string? Description,
    string? CategoryName,
    string AccountName);
