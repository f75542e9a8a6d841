/*
 * Immutable summary of one portfolio import batch: source file, import time, row counts by
 * outcome, status and an optional error.
 */
namespace NorlaVia.Application.Invest;

public sealed record BondImportBatchItem(
    long Id,
    int PortfolioId,
    string? SourceFilename,
    DateTime ImportedAt,
    int RowsTotal,
    int RowsInserted,
    int RowsSkipped,
    int RowsCancelled,
    string Status,
    string? ErrorMessage);
