/*
 * Feeds canned HTTP replies through a stub handler into the quote and bar clients and checks the
 * parsed values. Both board feeds must give the same quote: price, daily change and trade time to
 * the second. The header-chip fetch must key its result by instrument folder and make a single
 * request. Bar times without an offset must be read as Eastern time.
 */
using System.Net;
using JalteTo.Core.Market;
using JalteTo.Core.Tests.Settings;

namespace JalteTo.Core.Tests.Market;

public class QuoteFeedTests
{
    [Theory]
    [InlineData("alpaca", """{"snapshots":{"AAPL":{"latestTrade":{"t":"2026-03-02T15:30:00.123456789Z","p":187.5},"prevDailyBar":{"t":"2026-02-27T05:00:00Z","c":185.0}}}}""")]
    [InlineData("fmp", """[{"symbol":"AAPL","price":187.5,"change":2.5,"timestamp":1772465400}]""")]
    public async Task Board_feed_reply_becomes_a_live_quote_with_the_days_change(string feed, string body)
    {
        var http = new HttpClient(new StubHandler(HttpStatusCode.OK, body));
        var quotes = feed == "alpaca"
            ? await new AlpacaQuoteClient(http).FetchAsync("key", "secret", ["AAPL"])
            : await new FmpMarketQuoteClient(http).FetchTickersAsync("key", ["AAPL"]);

        // The lowercase lookup only works if the returned dictionary ignores case.
        var q = quotes["aapl"];
        Assert.Equal(187.5m, q.Price);
        // The Alpaca reply carries no change field, so 2.5 has to come from the price 187.5 less
        // the previous close 185. The FMP reply states it directly.
        Assert.Equal(2.5m, q.DailyChange());
        // Ticks past the whole second are trimmed, because the nanosecond stamp in one reply and
        // the epoch seconds in the other differ below the second.
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 15, 30, 0, TimeSpan.Zero), q.PriceAt!.Value.AddTicks(-(q.PriceAt.Value.Ticks % TimeSpan.TicksPerSecond)));
    }

    [Fact]
    public async Task Header_chip_quote_is_keyed_by_instrument_folder()
    {
        var handler = new StubHandler(HttpStatusCode.OK, """[{"symbol":"^GSPC","price":5821.25,"change":-12.5}]""");
        var quotes = await new FmpMarketQuoteClient(new HttpClient(handler)).FetchAsync("key", [MarketInstruments.Find("sp500")!]);

        var q = quotes["SP500"];
        Assert.Equal((5821.25m, -12.5m, "fmp"), (q.Price, q.Change, q.Source));
        // A single recorded URL means one request served the instrument.
        Assert.Single(handler.Urls);
    }

    [Fact]
    public async Task Tradier_bars_are_eastern_times_whatever_the_machines_zone()
    {
        const string body = """{"series":{"data":[{"time":"2026-03-02T09:30:00","open":1,"high":2,"low":1,"close":2,"volume":10},""" +
            """{"time":"2026-03-02T09:31:00","open":2,"high":2,"low":2,"close":2},{"time":"2026-03-02T10:30:00","open":2,"high":3,"low":2,"close":3}]}}""";
        // The expected times carry a -5 hour offset, so the assertion holds only if the
        // offset-less times are read as Eastern rather than in the machine's zone. The second row
        // has no volume and must still become a bar.
        var open = new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.FromHours(-5));
        var fetch = await new IntradayBarClient(new HttpClient(new StubHandler(HttpStatusCode.OK, body)))
            .FetchSinceAsync("AAPL", ProxySettings.Create(("TradierToken", "token")), "Tradier", open);

        Assert.Equal([open, open.AddMinutes(1), open.AddHours(1)], fetch.Bars.Select(b => b.Time));
    }
}
