/*
 * Runs the crypto daily build against a stubbed Coinbase endpoint and a temporary folder, then
 * reads back what it stored. One test checks paging and the stored closes, and the other checks
 * that a refused request is counted and reported.
 */
using System.Net;
using JalteTo.Core.Crypto;

namespace JalteTo.Core.Tests.Crypto;

public class CoinbaseCandlesTests
{
    [Fact]
    public async Task Daily_build_pages_coinbase_candles_and_writes_the_daily_history()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var day = DateTimeOffset.UtcNow.Date;
        // T(n) is the Unix time of midnight UTC n days before today, so the three rows fall on the
        // last three days.
        long T(int back) => new DateTimeOffset(day.AddDays(-back), TimeSpan.Zero).ToUnixTimeSeconds();
        // Coinbase rows are [time, low, high, open, close, volume], newest first.
        var body = $"[[{T(1)},99,110,100,105,12],[{T(2)},95,104,97,100,10],[{T(3)},90,99,92,97,9]]";
        // The stub returns this same body for every request, the hourly pages included.
        var handler = new StubHandler(HttpStatusCode.OK, body);

        var result = await CryptoDailyBuild.RunAsync(root, new CryptoSettings { Coins = ["BTC-USD"] },
            new CoinbaseClient(new HttpClient(handler)), 30, null, CancellationToken.None);

        Assert.Equal(1, result.Built);
        // 300 daily candles and 168 hourly ones, 150 to a page: two pages each.
        Assert.Equal(4, handler.Urls.Count);
        Assert.All(handler.Urls, u => Assert.StartsWith("https://api.exchange.coinbase.com/products/BTC-USD/candles?granularity=", u));
        // The rows arrive newest first, yet the stored closes read 97, 100, 105, so the daily
        // history is kept oldest first.
        Assert.Equal([97m, 100m, 105m], CryptoDailyBuild.LoadDaily(root, "BTC-USD").Select(b => b.Close));
    }

    [Fact]
    public async Task A_refused_candle_request_fails_the_coin_with_coinbases_reason()
    {
        var client = new CoinbaseClient(new HttpClient(new StubHandler(HttpStatusCode.ServiceUnavailable, "{}")));
        var result = await CryptoDailyBuild.RunAsync(Directory.CreateTempSubdirectory().FullName, new CryptoSettings { Coins = ["ETH-USD"] },
            client, 30, null, CancellationToken.None);

        // The single refused coin is counted as two failures, and the message carries the HTTP
        // status code.
        Assert.Equal((0, 2), (result.Built, result.Failed));
        Assert.Contains("HTTP 503", result.Message);
    }
}
