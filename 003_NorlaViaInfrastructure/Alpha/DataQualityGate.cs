/*
 * Grades feed items into AlphaFeedMeta records that carry a quality label, a confidence and a
 * message. Rules are checked in order and the first failure decides: MISSING for absent required
 * data, SUSPECT with a lowered confidence for inconsistent or incomplete data, otherwise OK. Every
 * record is stamped with the current UTC time.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class DataQualityGate : IDataQualityGate
{
    public AlphaFeedMeta EvaluateMarketSymbol(AlphaExchangeSymbol symbol, string source)
    {
        // A null symbol or a blank ticker or name gives MISSING.
        if (symbol is null || string.IsNullOrWhiteSpace(symbol.Ticker) || string.IsNullOrWhiteSpace(symbol.Name))
        {
            return Missing(source, "Brak symbolu giełdowego lub nazwy.");
        }

        // Lacking both EodhdSymbol and ISIN only lowers the result to SUSPECT; either one alone is
        // enough for OK.
        if (string.IsNullOrWhiteSpace(symbol.EodhdSymbol) && string.IsNullOrWhiteSpace(symbol.Isin))
        {
            return new AlphaFeedMeta(source, "SUSPECT", 0.4, "Brak EODHD symbol i ISIN.", DateTime.UtcNow);
        }

        return Ok(source);
    }

    public AlphaFeedMeta EvaluateDailyBar(AlphaDailyBar bar, string source)
    {
        if (bar is null)
        {
            return Missing(source, "Brak bara OHLCV.");
        }

        // Checked before AdjClose, so a bar with High below Low scores 0.3 even when AdjClose is
        // also null.
        if (bar.High < bar.Low || bar.Close <= 0 || bar.Open <= 0)
        {
            return new AlphaFeedMeta(source, "SUSPECT", 0.3, "Niespójne OHLCV.", DateTime.UtcNow);
        }

        if (bar.AdjClose is null)
        {
            return new AlphaFeedMeta(source, "SUSPECT", 0.7, "Brak adjusted close.", DateTime.UtcNow);
        }

        return Ok(source);
    }

    public AlphaFeedMeta EvaluateFundamental(AlphaFundamentalSnapshot snapshot, string source)
    {
        if (snapshot is null)
        {
            return Missing(source, "Brak snapshotu fundamentalnego.");
        }

        // A default AvailableAtUtc counts as absent, the same as a blank FiscalPeriod.
        if (snapshot.AvailableAtUtc == default || string.IsNullOrWhiteSpace(snapshot.FiscalPeriod))
        {
            return Missing(source, "Brak available_at lub fiscal_period (wymagane PIT).");
        }

        if (snapshot.Revenue is null && snapshot.NetIncome is null && snapshot.Eps is null)
        {
            return new AlphaFeedMeta(source, "SUSPECT", 0.4, "Brak kluczowych pozycji P&L.", DateTime.UtcNow);
        }

        return Ok(source);
    }

    public AlphaFeedMeta Missing(string source, string message)
    {
        // MISSING carries a null confidence, unlike the numeric scores given with SUSPECT and OK.
        return new AlphaFeedMeta(source, "MISSING", null, message, DateTime.UtcNow);
    }

    public AlphaFeedMeta Ok(string source, double confidence = 1.0, string? message = null)
    {
        return new AlphaFeedMeta(source, "OK", confidence, message, DateTime.UtcNow);
    }
}
