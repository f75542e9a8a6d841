namespace NorlaVia.Application.Alpha;

/// <summary>
/// Wynik <see cref="IAlphaMarketDataService.IngestActiveUniverseAndWigAsync"/>.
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
