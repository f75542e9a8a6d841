namespace NorlaVia.Application.Alpha;

/// <summary>
/// v2.6 — wynik <see cref="Interfaces.IAlphaOhlcvIngestService"/>.
/// Stooq = EOD (quality='eod'), Finnhub = intraday (quality='ok'/'degraded').
/// </summary>
public sealed record AlphaOhlcvIngestResult(
    int CompaniesProcessed,
    int BarsUpserted,
    int BarsSkipped,
    int SymbolsFailed,
    string Source,
    string Quality,
    string Message);
