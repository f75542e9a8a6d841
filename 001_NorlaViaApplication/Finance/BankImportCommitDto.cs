/*
 * Immutable records for a bank-statement import: a preview carries a token, target account, counts
 * and per-row match results, and assignments refer back to preview rows by RowKey.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Finance;

public sealed record BankImportPreviewRow(
    string RowKey,
    int RowNo,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Payee,
    string Description,
    string BankType,
    string MatchStatus,
    string MatchConfidence,
    string MatchReason,
    long? MatchedTransactionId,
    bool SelectedByDefault);

public sealed record BankImportPreviewStats(int Total, int NewCount, int LikelyExisting, int Skipped);

public sealed record BankImportPreview(
    string Token,
    int FinancialAccountId,
    string Currency,
    string SourceFilename,
    BankImportPreviewStats Stats,
    IReadOnlyList<BankImportPreviewRow> Rows);

/// <summary>
/// Defaults leave a row as a non-transfer with no destination account or portfolio, so only
/// CategoryId needs setting.
/// </summary>
public sealed record BankImportAssignment(
    string RowKey,
    int? CategoryId,
    bool IsTransfer = false,
    long? DestinationFinancialAccountId = null,
    int? DestinationPortfolioId = null);
