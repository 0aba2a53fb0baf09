using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalteTo.Core.Crypto;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Fetches the swing engine's 1-hour and daily bars: crypto from Coinbase, stocks from Yahoo's
/// chart endpoint. New bars are merged into the saved ones (<see cref="SwingBarStore"/>), so after
/// the first run only the recent stretch is asked for. A failed fetch keeps the saved bars and
/// leaves its reason in <see cref="LastError"/>.
/// </summary>
public sealed class SwingBarClient
{
    /// <summary>Bars kept per timeframe: about 90 sessions of hours, several years of days.</summary>
    private const int KeepH1 = 2200, KeepD1 = 1200;

    private readonly HttpClient _http;

    public SwingBarClient(HttpClient http) => _http = http;

    /// <summary>The last failure of this client, "SYMBOL: reason"; null after clean fetches.</summary>
    public string? LastError { get; private set; }

    /// <summary>The symbol's bars brought up to <paramref name="now"/> and saved. Only cancellation throws.</summary>
    public async Task<SwingSeries> RefreshAsync(string dataRoot, string symbol, bool isCrypto, DateTimeOffset now, CancellationToken token)
    {
        var cached = SwingBarStore.LoadSeries(dataRoot, symbol, isCrypto);
        try
        {
            var (h1, d1) = isCrypto
                ? (await Coinbase(symbol, 3600, cached.H1, now - TimeSpan.FromDays(60), now, token).ConfigureAwait(false),
                   await Coinbase(symbol, 86400, cached.D1, now - TimeSpan.FromDays(730), now, token).ConfigureAwait(false))
                : (await Yahoo(symbol, "60m", cached.H1.Count == 0 ? "60d" : "10d", token).ConfigureAwait(false),
                   await Yahoo(symbol, "1d", cached.D1.Count == 0 ? "5y" : "1mo", token).ConfigureAwait(false));
            if (h1 is null || d1 is null) return cached;
            var series = new SwingSeries(symbol, isCrypto, Merge(cached.H1, h1, KeepH1), Merge(cached.D1, d1, KeepD1));
            SwingBarStore.Save(dataRoot, series);
            return series;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            LastError = symbol + ": " + (ex is OperationCanceledException ? "timeout" : ex.Message);
            return cached;
        }
    }

    /// <summary>Coinbase candles from one bar before the newest saved one (the last bar may still
    /// have been forming), or from <paramref name="first"/> when nothing is saved.</summary>
    private async Task<IReadOnlyList<OhlcBar>?> Coinbase(string product, int seconds, IReadOnlyList<OhlcBar> saved,
        DateTimeOffset first, DateTimeOffset now, CancellationToken token)
    {
        var from = saved.Count > 0 ? saved[^1].Time.AddSeconds(-seconds) : first;
        var client = new CoinbaseClient(_http);
        var bars = await client.CandlesAsync(product, seconds, from, now, token).ConfigureAwait(false);
        if (bars is null) LastError = product + ": " + (client.LastError ?? "Coinbase gave no candles");
        return bars;
    }

    /// <summary>Yahoo chart bars for a range, re-stamped in Eastern time.</summary>
    private async Task<IReadOnlyList<OhlcBar>?> Yahoo(string symbol, string interval, string range, CancellationToken token)
    {
        var url = YahooMarketQuoteClient.ChartUrl + Uri.EscapeDataString(symbol.Trim()) + "?interval=" + interval + "&range=" + range;
        using var response = await _http.GetAsync(url, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            LastError = symbol + ": Yahoo HTTP " + (int)response.StatusCode;
            return null;
        }
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        return IntradayBarParser.ReadYahooChartBars(body).Select(b => b with { Time = SwingDataEt.ToEt(b.Time) }).ToList();
    }

    /// <summary>Saved and fetched bars by start time (a fetched bar replaces the saved one), oldest
    /// first, cut to the newest <paramref name="keep"/>.</summary>
    private static IReadOnlyList<OhlcBar> Merge(IReadOnlyList<OhlcBar> saved, IReadOnlyList<OhlcBar> fetched, int keep)
    {
        var byTime = new SortedDictionary<DateTimeOffset, OhlcBar>();
        foreach (var b in saved) byTime[b.Time] = b;
        foreach (var b in fetched) byTime[b.Time] = b;
        return byTime.Values.TakeLast(keep).ToList();
    }
}
