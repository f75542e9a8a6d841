/*
 * The tests resolve IMarketDataFeed and IFundamentalsFeed from a TestApp whose configuration picks
 * the provider. The EODHD feeds are run against a StubHost on loopback and read its JSON data. The
 * built-in stub feeds are also built directly around a DataQualityGate. Every feed result carries
 * an AlphaFeedMeta with a quality (OK, SUSPECT or MISSING) and a message. The gate's grading of
 * bars, symbols and fundamental snapshots is checked case by case.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Infrastructure.Alpha;
using NorlaVia.Stubs;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Alpha;

/// <summary>
/// Feedy danych GPW Alpha z kompozycji (AddAlphaDataFeeds): EODHD wobec zaślepki (stubs/data/eodhd.json),
/// feedy „stub” i bramka jakości danych.
/// </summary>
public sealed class AlphaDataFeedTests
{
    /// <summary>
    /// AlphaData:BaseUrl is the stub host's "api/" path, with a fixed API key and RequestDelayMs
    /// set to 0.
    /// </summary>
    private static Dictionary<string, string?> EodhdSettings(StubHost stubs) => new()
    {
        ["AlphaData:BaseUrl"] = new Uri(stubs.HttpBaseAddress, "api/").ToString(),
        ["AlphaData:ApiKey"] = "stub-token",
        ["AlphaData:RequestDelayMs"] = "0",
    };

    [Theory]
    [InlineData("stub", typeof(StubMarketDataFeed), typeof(StubFundamentalsFeed))]
    [InlineData("eodhd", typeof(EodhdMarketDataFeed), typeof(EodhdFundamentalsFeed))]
    public async Task Provider_setting_selects_the_feeds(string? provider, Type marketFeed, Type fundamentalsFeed)
    {
        await using var app = await TestApp.CreateAsync(new Dictionary<string, string?> { ["AlphaData:Provider"] = provider }, bootstrap: false);

        Assert.IsType(marketFeed, app.Get<IMarketDataFeed>());
        Assert.IsType(fundamentalsFeed, app.Get<IFundamentalsFeed>());
    }

    [Fact]
    public async Task Eodhd_symbol_list_merges_active_and_delisted_common_stocks_of_the_exchange()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(EodhdSettings(stubs), bootstrap: false);

        // The lowercase exchange code is accepted. The three active and one delisted listings
        // merge into four items, ordered by EODHD symbol.
        var result = await app.Get<IMarketDataFeed>().ListExchangeSymbolsAsync("war");

        Assert.Equal(("OK", "EODHD WAR: 3 active + 1 delisted → 4 unique."), (result.Meta.Quality, result.Meta.Message));
        Assert.Equal(
            ["CDR.WAR:ACTIVE", "LTS.WAR:DELISTED", "PKN.WAR:ACTIVE", "PZU.WAR:ACTIVE"],
            result.Items.Select(x => $"{x.EodhdSymbol}:{x.ListingStatus}"));
        Assert.All(result.Items, x => Assert.Equal(("GPW_MAIN", "PLN", "OK"), (x.Exchange, x.Currency, x.Meta.Quality)));
        Assert.Equal("PLPKN0000018", result.Items.Single(x => x.Ticker == "PKN").Isin);
    }

    [Fact]
    public async Task Eodhd_bars_cover_from_to_and_a_bar_without_adjusted_close_is_suspect()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(EodhdSettings(stubs), bootstrap: false);
        var feed = app.Get<IMarketDataFeed>();

        // The lowercase symbol comes back as "PKN.WAR". Both ends are inclusive, so 23 to 27
        // November gives five bars.
        var pkn = await feed.GetDailyBarsAsync("pkn.war", new DateOnly(2026, 11, 23), new DateOnly(2026, 11, 27));
        // A null end date leaves the range open. Of the two CDR bars, the second has no adjusted
        // close and is graded SUSPECT.
        var cdr = await feed.GetDailyBarsAsync("CDR.WAR", new DateOnly(2026, 12, 3), null);

        Assert.Equal(Enumerable.Range(23, 5).Select(d => new DateOnly(2026, 11, d)), pkn.Items.Select(x => x.BarDate));
        Assert.All(pkn.Items, x => Assert.Equal(("PKN.WAR", "OK", x.Close), (x.Symbol, x.Meta.Quality, x.AdjClose!.Value)));
        // AvailableAtUtc is set to 17:00 UTC on the bar's own date.
        Assert.Equal(new DateTime(2026, 11, 23, 17, 0, 0, DateTimeKind.Utc), pkn.Items[0].AvailableAtUtc);
        Assert.Equal((63.68, 2_405_000d), (pkn.Items[0].Close, pkn.Items[0].Volume!.Value));
        Assert.Equal(["OK", "SUSPECT"], cdr.Items.Select(x => x.Meta.Quality));
        Assert.Null(cdr.Items[1].AdjClose);
    }

    [Fact]
    public async Task Eodhd_failures_and_a_missing_api_key_come_back_as_missing_data()
    {
        await using var stubs = await TestApp.StartStubsAsync();
        await using var app = await TestApp.CreateAsync(EodhdSettings(stubs), bootstrap: false);
        // The keyless app gets a base URL but no AlphaData:ApiKey. It still returns a MISSING
        // result whose message names the missing key, rather than throwing.
        await using var keyless = await TestApp.CreateAsync(new Dictionary<string, string?> { ["AlphaData:BaseUrl"] = "http://127.0.0.1:9/api/" }, bootstrap: false);

        var unknownSymbol = await app.Get<IMarketDataFeed>().GetDailyBarsAsync("XYZ.WAR", null, null);
        var unknownExchange = await app.Get<IMarketDataFeed>().ListExchangeSymbolsAsync("XETRA");
        var noKey = await keyless.Get<IMarketDataFeed>().GetDailyBarsAsync("PKN.WAR", null, null);

        // HTTP 404 answers from the stub become MISSING results with empty items, and the server's
        // error text is carried in the message.
        Assert.Equal(("MISSING", "EODHD OHLCV HTTP 404: Ticker Not Found."), (unknownSymbol.Meta.Quality, unknownSymbol.Meta.Message));
        Assert.Equal(("MISSING", "EODHD universe error: HTTP 404: Exchange Not Found."), (unknownExchange.Meta.Quality, unknownExchange.Meta.Message));
        Assert.Equal("MISSING", noKey.Meta.Quality);
        Assert.StartsWith("Brak AlphaData:ApiKey", noKey.Meta.Message);
        Assert.Empty(unknownSymbol.Items.Concat(noKey.Items));
    }

    [Fact]
    public async Task Stub_feeds_give_weekday_bars_for_any_range_and_one_fundamental_period()
    {
        var gate = new DataQualityGate();

        // The from date is later than the to date, yet the result runs from 30 November to 7
        // December 2026. The weekend of 5 and 6 December is skipped, and the close rises by 0.5
        // per bar from 100.5.
        var bars = await new StubMarketDataFeed(gate).GetDailyBarsAsync("PKN.WAR", new DateOnly(2026, 12, 7), new DateOnly(2026, 11, 30));
        var symbols = await new StubMarketDataFeed(gate).ListExchangeSymbolsAsync("WAR");
        var fundamentals = await new StubFundamentalsFeed(gate).GetFundamentalsAsync("PKN.WAR");

        Assert.Equal([30, 1, 2, 3, 4, 7], bars.Items.Select(x => x.BarDate.Day));
        Assert.Equal([100.5, 101, 101.5, 102, 102.5, 103], bars.Items.Select(x => x.Close));
        Assert.All(bars.Items, x => Assert.Equal("OK", x.Meta.Quality));
        // The stub symbol list is fixed: three WAR tickers followed by the WIG index on GPW_INDEX.
        Assert.Equal(["PKN:WAR", "PZU:WAR", "CDR:WAR", "WIG:GPW_INDEX"], symbols.Items.Select(x => $"{x.Ticker}:{x.Exchange}"));
        var snapshot = Assert.Single(fundamentals.Items);
        Assert.Equal(("2024FY", "OK", 10_000_000_000d), (snapshot.FiscalPeriod, snapshot.Meta.Quality, snapshot.Revenue!.Value));
    }

    /// <summary>
    /// Bar starts with OK meta, so any other grade comes from EvaluateDailyBar itself.
    /// </summary>
    private static AlphaDailyBar Bar(double open, double high, double low, double close, double? adjClose) =>
        new("PKN.WAR", new DateOnly(2026, 12, 4), open, high, low, close, adjClose, 1000, null, DateTime.UtcNow,
            new AlphaFeedMeta("test", "OK", 1, string.Empty, DateTime.UtcNow));

    [Theory]
    [InlineData(10, 9, 11, 10, 10.0, "SUSPECT", 0.3)]
    [InlineData(10, 11, 9, 0, 0.0, "SUSPECT", 0.3)]
    [InlineData(0, 11, 9, 10, 10.0, "SUSPECT", 0.3)]
    [InlineData(10, 11, 9, 10, null, "SUSPECT", 0.7)]
    [InlineData(10, 11, 9, 10, 10.0, "OK", 1.0)]
    public void Quality_gate_grades_a_daily_bar(double open, double high, double low, double close, double? adjClose, string quality, double confidence)
    {
        var meta = new DataQualityGate().EvaluateDailyBar(Bar(open, high, low, close, adjClose), "eodhd");

        Assert.Equal((quality, confidence, "eodhd"), (meta.Quality, meta.Confidence!.Value, meta.Source));
    }

    [Fact]
    public void Quality_gate_grades_symbols_and_fundamentals()
    {
        var gate = new DataQualityGate();
        var meta = gate.Ok("stub");
        var symbol = new AlphaExchangeSymbol("PKN", "PLPKN0000018", "Orlen", "PKN.WAR", "GPW_MAIN", "PLN", "ACTIVE", meta);
        var fundamental = new AlphaFundamentalSnapshot("PKN.WAR", "2025Q3", new DateOnly(2025, 9, 30), new DateTime(2025, 11, 5, 0, 0, 0, DateTimeKind.Utc),
            "Q", "PLN", 100, null, null, null, null, null, null, null, null, null, null, null, null, null, "{}", meta);

        Assert.Equal("OK", gate.EvaluateMarketSymbol(symbol, "stub").Quality);
        // A blank name makes a symbol MISSING. Empty EodhdSymbol and Isin together only make it
        // SUSPECT.
        Assert.Equal("MISSING", gate.EvaluateMarketSymbol(symbol with { Name = " " }, "stub").Quality);
        Assert.Equal("SUSPECT", gate.EvaluateMarketSymbol(symbol with { EodhdSymbol = "", Isin = "" }, "stub").Quality);
        Assert.Equal("OK", gate.EvaluateFundamental(fundamental, "stub").Quality);
        // A default AvailableAtUtc makes a snapshot MISSING. A null Revenue makes it SUSPECT.
        Assert.Equal("MISSING", gate.EvaluateFundamental(fundamental with { AvailableAtUtc = default }, "stub").Quality);
        Assert.Equal("SUSPECT", gate.EvaluateFundamental(fundamental with { Revenue = null }, "stub").Quality);
    }
}
