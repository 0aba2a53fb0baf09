using System.Globalization;
using System.Net;
using JalteTo.Core.Files;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Market;

/// <summary>One bar read: the bars, whether the feed answered with success, its HTTP status (0 = no answer), and the requests spent.</summary>
public sealed record BarFetch<T>(T Bars, bool Ok, int Status, int Requests)
{
    public bool RateLimited => Status == (int)HttpStatusCode.TooManyRequests;
}

/// <summary>
/// Today's 1-minute bars from the chosen realtime feed (Alpaca IEX bars, Tiingo IEX prices, Tradier
/// timesales, FMP 1-minute chart), parsed by <see cref="IntradayBarParser"/>, and which regular
/// session the intraday chart belongs to, by the Eastern clock.
/// </summary>
public sealed class IntradayBarClient
{
    public const string AlpacaBarsUrl = "https://data.alpaca.markets/v2/stocks/bars";
    public const string TiingoPricesUrl = "https://api.tiingo.com/iex/";
    public const string TradierTimesalesUrl = "https://api.tradier.com/v1/markets/timesales";
    public const string FmpChartUrl = "https://financialmodelingprep.com/stable/historical-chart/1min";

    private readonly HttpClient _http;

    public IntradayBarClient(HttpClient http) => _http = http;

    /// <summary>The realtime feed in use, picked in the order Alpaca, Tiingo, Tradier, FMP; null with none.</summary>
    public static string? FeedName(IAppSettings s) =>
        s.UseAlpacaRealtime ? "Alpaca" : s.UseTiingoRealtime ? "Tiingo" : s.UseTradier ? "Tradier" : s.UseFmpRealtime ? "FMP" : null;

    /// <summary>
    /// Today on a trading day from the open onward; null before the open or on a closed day, when
    /// the chart falls back to the latest day that has bars.
    /// </summary>
    public static DateOnly? SessionDateFor(DateTimeOffset easternNow)
    {
        var day = DateOnly.FromDateTime(easternNow.DateTime);
        return MarketCalendar.IsTradingDay(day) && TimeOnly.FromTimeSpan(easternNow.TimeOfDay) >= SessionSlicePlan.OpenStart
            ? day
            : null;
    }

    /// <summary>The regular open (09:30 ET) of the day of <paramref name="easternNow"/>.</summary>
    public static DateTimeOffset SessionOpen(DateTimeOffset easternNow) =>
        Display.MarketClock.EtAt(easternNow, SessionSlicePlan.OpenStart);

    /// <summary>
    /// The open of the latest session that has begun: today's from the open on a trading day, else
    /// the last trading day's, so a fetch before the open or on a closed day reads that session.
    /// </summary>
    public static DateTimeOffset LatestSessionOpen(DateTimeOffset easternNow)
    {
        var today = DateOnly.FromDateTime(easternNow.DateTime);
        var day = SessionDateFor(easternNow) ?? today.AddDays(-1);
        while (!MarketCalendar.IsTradingDay(day)) day = day.AddDays(-1);
        return Display.MarketClock.EtAt(easternNow, SessionSlicePlan.OpenStart, day.DayNumber - today.DayNumber);
    }

    /// <summary>The whole of the latest session (see <see cref="LatestSessionOpen"/>) for one ticker from the chosen feed; empty when it gave nothing.</summary>
    public async Task<IReadOnlyList<OhlcBar>> FetchAsync(string ticker, IAppSettings settings, CancellationToken cancellationToken = default) =>
        (await FetchSinceAsync(ticker, settings, FeedName(settings) ?? "", null, cancellationToken).ConfigureAwait(false)).Bars;

    /// <summary>The latest session per ticker, one request after another; tickers without bars are absent.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>>> FetchManyAsync(
        IReadOnlyList<string> symbols, IAppSettings settings, CancellationToken cancellationToken = default)
    {
        var found = new Dictionary<string, IReadOnlyList<OhlcBar>>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bars = await FetchAsync(symbol, settings, cancellationToken).ConfigureAwait(false);
            if (bars.Count > 0) found[symbol] = bars;
        }
        return found;
    }

    /// <summary>
    /// One ticker's bars from <paramref name="since"/> (the latest session's open when null) on the named
    /// feed. Bars stamped before the start are dropped; an unknown feed or a missing key gives no answer.
    /// </summary>
    public async Task<BarFetch<IReadOnlyList<OhlcBar>>> FetchSinceAsync(
        string ticker, IAppSettings settings, string feed, DateTimeOffset? since, CancellationToken cancellationToken = default)
    {
        var start = since ?? LatestSessionOpen(SessionSlicePlan.EasternNow());
        if (feed == "Alpaca")
        {
            var many = await FetchAlpacaManyAsync([ticker], settings.AlpacaApiKey, settings.AlpacaSecretKey, start, cancellationToken).ConfigureAwait(false);
            return new(many.Bars.TryGetValue(ticker, out var list) ? list : [], many.Ok, many.Status, many.Requests);
        }

        var et = TimeZoneInfo.ConvertTime(start, Display.MarketClock.Eastern);
        var date = et.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var symbol = Uri.EscapeDataString(ticker.Trim());
        (string Url, string? Auth, Func<string, IReadOnlyList<OhlcBar>> Read)? ask = feed switch
        {
            "Tiingo" when !string.IsNullOrWhiteSpace(settings.TiingoToken) =>
                ($"{TiingoPricesUrl}{symbol}/prices?startDate={date}&resampleFreq=1min&columns=open,high,low,close,volume", "Token " + settings.TiingoToken.Trim(), IntradayBarParser.ReadTiingoIexPrices),
            "Tradier" when !string.IsNullOrWhiteSpace(settings.TradierToken) =>
                ($"{TradierTimesalesUrl}?symbol={symbol}&interval=1min&session_filter=all&start={Uri.EscapeDataString(et.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}", "Bearer " + settings.TradierToken.Trim(), IntradayBarParser.ReadTradierTimesales),
            "FMP" when !string.IsNullOrWhiteSpace(settings.FmpApiKey) =>
                ($"{FmpChartUrl}?symbol={symbol}&from={date}&to={date}&apikey={Uri.EscapeDataString(settings.FmpApiKey.Trim())}", null, IntradayBarParser.ReadFmpChart),
            _ => null,
        };
        if (ask is not { } a) return new([], false, 0, 0);

        var (status, body) = await GetAsync(a.Url, a.Auth, null, cancellationToken).ConfigureAwait(false);
        var bars = status == 200 ? a.Read(body).Where(b => b.Time >= start).ToList() : [];
        return new(bars, status == 200, status, 1);
    }

    /// <summary>
    /// Alpaca IEX 1-minute bars for up to 50 tickers from <paramref name="start"/>, following
    /// <c>next_page_token</c>. A failed page ends the read and keeps what came before it.
    /// </summary>
    public async Task<BarFetch<IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>>>> FetchAlpacaManyAsync(
        IReadOnlyList<string> symbols, string? apiKey, string? secretKey, DateTimeOffset start, CancellationToken cancellationToken = default)
    {
        var found = new Dictionary<string, List<OhlcBar>>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>> Result() => found.ToDictionary(p => p.Key, p => (IReadOnlyList<OhlcBar>)p.Value, StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(secretKey) || symbols.Count == 0) return new(Result(), false, 0, 0);

        var baseUrl = AlpacaBarsUrl + "?feed=iex&timeframe=1Min&limit=10000&symbols=" + Uri.EscapeDataString(string.Join(",", symbols))
                      + "&start=" + Uri.EscapeDataString(start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        string? page = null;
        var requests = 0;
        do
        {
            var (status, body) = await GetAsync(baseUrl + (page is null ? "" : "&page_token=" + Uri.EscapeDataString(page)), null,
                (apiKey.Trim(), secretKey.Trim()), cancellationToken).ConfigureAwait(false);
            requests++;
            if (status != 200) return new(Result(), false, status, requests);
            var (bars, next) = IntradayBarParser.ReadAlpacaMultiBars(body);
            foreach (var (symbol, list) in bars)
            {
                if (!found.TryGetValue(symbol, out var held)) found[symbol] = held = [];
                held.AddRange(list);
            }
            page = next;
        } while (page is not null);
        return new(Result(), true, 200, requests);
    }

    /// <summary>GET with the feed's credentials; a network failure or timeout is status 0, only the caller's cancellation escapes.</summary>
    private async Task<(int Status, string Body)> GetAsync(string url, string? authorization, (string Key, string Secret)? alpaca, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (authorization is not null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            if (alpaca is { } k)
            {
                request.Headers.TryAddWithoutValidation("APCA-API-KEY-ID", k.Key);
                request.Headers.TryAddWithoutValidation("APCA-API-SECRET-KEY", k.Secret);
            }
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (HttpRequestException) { return (0, ""); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return (0, ""); }
    }
}
