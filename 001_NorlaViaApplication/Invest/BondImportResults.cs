/*
 * Immutable records carrying the counts of outcomes for bond imports, bond resets and bond
 * instrument deletions.
 */
namespace NorlaVia.Application.Invest;

/// <summary>
/// Positional record, so equality compares every field by value.
/// </summary>
public sealed record BondImportResult(
    long BatchId,
    int PortfolioId,
    string SourceFilename,
    int Inserted,
    int Skipped,
    int Cancelled,
    int Total);

public sealed record BondResetResult(
    int EventsDeleted,
    int BatchesDeleted);
public sealed record BondInstrumentsDeleteResult(
    int InstrumentsRequested,
    int InstrumentsDeleted,
    int EventsDeleted);
