/*
 * Declares the two external feeds of the Alpha module, one for exchange symbol lists and daily
 * bars and one for fundamentals, plus a quality gate that turns each fetched symbol, bar or
 * snapshot into an AlphaFeedMeta. Feed results come wrapped in AlphaFeedListResult, each feed
 * exposes a ProviderName, and every gate method takes a source string.
 */
namespace NorlaVia.Application.Alpha;

/// <summary>Dostawca notowań (AlphaData:Provider: „eodhd” albo „stub”).</summary>
public interface IMarketDataFeed
{
    string ProviderName { get; }

    Task<AlphaFeedListResult<AlphaExchangeSymbol>> ListExchangeSymbolsAsync(string exchangeCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both date bounds are nullable, so a caller may leave either end of the range open.
    /// </summary>
    Task<AlphaFeedListResult<AlphaDailyBar>> GetDailyBarsAsync(string eodhdSymbol, DateOnly? fromDate, DateOnly? toDate, CancellationToken cancellationToken = default);
}

/// <summary>Dostawca danych fundamentalnych (AlphaData:Provider: „eodhd” albo „stub”).</summary>
public interface IFundamentalsFeed
{
    string ProviderName { get; }

    Task<AlphaFeedListResult<AlphaFundamentalSnapshot>> GetFundamentalsAsync(string eodhdSymbol, CancellationToken cancellationToken = default);
}

/// <summary>Ocena jakości danych z feedów: OK, SUSPECT albo MISSING.</summary>
public interface IDataQualityGate
{
    AlphaFeedMeta EvaluateMarketSymbol(AlphaExchangeSymbol symbol, string source);

    AlphaFeedMeta EvaluateDailyBar(AlphaDailyBar bar, string source);

    AlphaFeedMeta EvaluateFundamental(AlphaFundamentalSnapshot snapshot, string source);

    AlphaFeedMeta Missing(string source, string message);

    /// <summary>
    /// Ok defaults to a confidence of 1.0 and no message, whereas Missing requires a message.
    /// </summary>
    AlphaFeedMeta Ok(string source, double confidence = 1.0, string? message = null);
}
