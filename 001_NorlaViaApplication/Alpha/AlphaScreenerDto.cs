/*
 * Immutable records that group per-company screener rows into one snapshot dated by AsOfDate.
 */
namespace NorlaVia.Application.Alpha;

/// <summary>
/// Numeric fields are nullable, so a row can carry missing values.
/// </summary>
public sealed record AlphaScreenerRowDto(
    long CompanyId,
    string Ticker,
    string Name,
    double? Price,
    double? Momentum,
    double? Risk,
    double? Alpha,
    double? Confidence,
    string Status,
    string Quality,
    string DataState);

public sealed record AlphaScreenerSnapshot(
    DateOnly AsOfDate,
    string DataState,
    string Message,
    IReadOnlyList<AlphaScreenerRowDto> Rows);
