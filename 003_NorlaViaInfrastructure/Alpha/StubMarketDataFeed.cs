/*
 * Serves a fixed four-symbol universe and synthetic daily bars without network access,
 * implementing IMarketDataFeed so callers can run without an API key. Bars follow a steady price
 * ramp over the weekdays in the requested range. Each symbol and bar passes through the quality
 * gate just as live data would. The exchange code is only copied into three of the symbols, but
 * default date ranges depend on the current UTC date.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// Deterministyczny stub dla testów i dev bez API key.
/// </summary>
internal sealed class StubMarketDataFeed : IMarketDataFeed
{
    public const string SourceName = "stub";

    private readonly IDataQualityGate _qualityGate;

    public StubMarketDataFeed(IDataQualityGate qualityGate)
    {
        _qualityGate = qualityGate;
    }

    public string ProviderName => SourceName;

    public Task<AlphaFeedListResult<AlphaExchangeSymbol>> ListExchangeSymbolsAsync(
        string exchangeCode,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var now = DateTime.UtcNow;
        // Three symbols take the caller's exchange code as their Exchange, while the index entry
        // always uses GPW_INDEX. All four are ACTIVE in PLN.
        var symbols = new List<AlphaExchangeSymbol>
        {
            CreateSymbol("PKN", "PLPKN0000018", "PKN Orlen", "PKN.WAR", exchangeCode, now),
            CreateSymbol("PZU", "PLPZU0000011", "PZU", "PZU.WAR", exchangeCode, now),
            CreateSymbol("CDR", "PLCDR0000019", "CD Projekt", "CDR.WAR", exchangeCode, now),
            CreateSymbol("WIG", null, "WIG", "WIG.INDX", "GPW_INDEX", now),
        };

        return Task.FromResult(new AlphaFeedListResult<AlphaExchangeSymbol>(
            symbols,
            _qualityGate.Ok(SourceName, 1.0, "Stub universe (4 symbols).")));
    }

    public Task<AlphaFeedListResult<AlphaDailyBar>> GetDailyBarsAsync(
        string eodhdSymbol,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A missing end defaults to today's UTC date, and a missing start to five days before the
        // end. A reversed range is swapped rather than rejected.
        var end = toDate ?? DateOnly.FromDateTime(DateTime.UtcNow.Date);
        var start = fromDate ?? end.AddDays(-5);
        if (start > end)
            (start, end) = (end, start);

        var bars = new List<AlphaDailyBar>();
        var baseClose = 100.0;
        // Weekends are skipped and the close rises by 0.5 per weekday from 100. The first bar
        // therefore has close 100.5, open 100.3, high 100.8, low 100.1 and turnover 100,500,000.
        // Prices depend only on a bar's position in the range, not on the symbol.
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                continue;

            baseClose += 0.5;
            var o = baseClose - 0.2;
            var c = baseClose;
            var h = baseClose + 0.3;
            var l = baseClose - 0.4;
            var ingestedAt = DateTime.SpecifyKind(d.ToDateTime(AlphaMarketDataService.SessionEodUtc), DateTimeKind.Utc);
            var bar = new AlphaDailyBar(
                Symbol: eodhdSymbol,
                BarDate: d,
                Open: o,
                High: h,
                Low: l,
                Close: c,
                AdjClose: c,
                Volume: 1_000_000,
                Turnover: c * 1_000_000,
                AvailableAtUtc: ingestedAt,
                Meta: _qualityGate.Ok(SourceName, 1.0));
            var meta = _qualityGate.EvaluateDailyBar(bar, SourceName);
            bars.Add(bar with { Meta = meta });
        }

        // A range covering only a Saturday and Sunday gives no bars and a Missing list verdict.
        var listMeta = bars.Count == 0
            ? _qualityGate.Missing(SourceName, $"Brak barów stub dla {eodhdSymbol}.")
            : _qualityGate.Ok(SourceName, 1.0, $"{bars.Count} bar(s) stub.");

        return Task.FromResult(new AlphaFeedListResult<AlphaDailyBar>(bars, listMeta));
    }

    private AlphaExchangeSymbol CreateSymbol(
        string ticker,
        string? isin,
        string name,
        string eodhd,
        string exchange,
        DateTime now)
    {
        var symbol = new AlphaExchangeSymbol(
            Ticker: ticker,
            Isin: isin,
            Name: name,
            EodhdSymbol: eodhd,
            Exchange: exchange,
            Currency: "PLN",
            ListingStatus: "ACTIVE",
            Meta: _qualityGate.Ok(SourceName, 1.0));

        var meta = _qualityGate.EvaluateMarketSymbol(symbol, SourceName);
        return symbol with { Meta = meta };
    }
}
