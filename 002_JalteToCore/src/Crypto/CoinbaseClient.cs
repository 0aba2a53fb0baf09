/*
 * Fetches public market data from Coinbase Exchange over HTTP: candles, 24-hour stats and the last
 * trade. Every request goes through GetAsync, which clears LastError, sends a GET with a
 * User-Agent and hands back the body, or null after recording why. Parse failures also go through
 * Fail, so a null result always comes with a message in LastError. LastError is one field shared
 * by all calls, so it describes only the most recent request. Candle requests are split into time
 * pages, and their rows are merged by bar time into one oldest-first list.
 */
using System.Globalization;
using System.Text.Json;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.Core.Crypto;

/// <summary>Coinbase's 24-hour stats for a product (volumes in coins).</summary>
public readonly record struct CoinbaseStats(decimal Open, decimal High, decimal Low, decimal? Last, decimal Volume, decimal? Volume30Day);

/// <summary>A product's last trade.</summary>
public sealed record CoinbaseTicker(decimal Price, DateTimeOffset? Time);

/// <summary>
/// Coinbase Exchange's public market data (api.exchange.coinbase.com, no key): candles, 24-hour
/// stats and the ticker. Failures return null and leave the reason in <see cref="LastError"/>;
/// only the caller's own cancellation escapes.
/// </summary>
public sealed class CoinbaseClient
{
    public const string BaseUrl = "https://api.exchange.coinbase.com/products/";

    /// <summary>Coinbase answers at most this many candles per request.</summary>
    public const int MaxCandles = 300;

    /// <summary>
    /// The HttpClient comes from the caller, and this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public CoinbaseClient(HttpClient http) => _http = http;

    public string? LastError { get; private set; }

    /// <summary>
    /// Candles of <paramref name="granularitySec"/> seconds from <paramref name="from"/> to
    /// <paramref name="to"/>, oldest first, read in pages of <paramref name="maxPerPage"/> candles.
    /// Null when any page fails.
    /// </summary>
    public async Task<IReadOnlyList<OhlcBar>?> CandlesAsync(string product, int granularitySec, DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken = default, int maxPerPage = MaxCandles)
    {
        // Each page covers granularity times the clamped page size; for example, 60-second candles
        // with 300 per page give 18,000 s, or 5 hours, per request, and a maxPerPage of 0 clamps
        // to 1.
        var span = TimeSpan.FromSeconds((double)granularitySec * Math.Clamp(maxPerPage, 1, MaxCandles));
        // Keyed by bar time, so a candle that two neighbouring pages both return is kept once (the
        // later page's copy wins), and the values come out in time order.
        var bars = new SortedDictionary<DateTimeOffset, OhlcBar>();
        // When from is not before to, no request is made and the result is an empty list rather
        // than null.
        for (var start = from; start < to; start += span)
        {
            // The last page is cut short at to, so no request reaches past the asked range.
            var end = start + span < to ? start + span : to;
            var body = await GetAsync($"{Uri.EscapeDataString(product)}/candles?granularity={granularitySec}&start={Iso(start)}&end={Iso(end)}",
                cancellationToken).ConfigureAwait(false);
            // One failed page drops everything fetched so far; GetAsync has already set LastError.
            if (body is null) return null;
            foreach (var bar in ReadCandles(body)) bars[bar.Time] = bar;
        }
        return bars.Values.ToList();
    }

    public async Task<CoinbaseStats?> StatsAsync(string product, CancellationToken cancellationToken = default)
    {
        var body = await GetAsync(Uri.EscapeDataString(product) + "/stats", cancellationToken).ConfigureAwait(false);
        if (body is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var e = doc.RootElement;
            // Open, high and low are required; last and volume_30day stay null when absent, and a
            // missing volume becomes 0.
            if (Num(e, "open") is not { } open || Num(e, "high") is not { } high || Num(e, "low") is not { } low)
                return Fail<CoinbaseStats?>("Coinbase stats without open/high/low");
            return new CoinbaseStats(open, high, low, Num(e, "last"), Num(e, "volume") ?? 0m, Num(e, "volume_30day"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return Fail<CoinbaseStats?>("Coinbase stats unreadable"); }
    }

    public async Task<CoinbaseTicker?> TickerAsync(string product, CancellationToken cancellationToken = default)
    {
        var body = await GetAsync(Uri.EscapeDataString(product) + "/ticker", cancellationToken).ConfigureAwait(false);
        if (body is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a positive price counts, so a zero, negative or missing price is reported as a
            // failure.
            return Num(doc.RootElement, "price") is > 0m and var price
                ? new CoinbaseTicker(price, QuoteTime.Read(doc.RootElement, false, "time"))
                : Fail<CoinbaseTicker?>("Coinbase ticker without a price");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return Fail<CoinbaseTicker?>("Coinbase ticker unreadable"); }
    }

    /// <summary>Coinbase candle rows <c>[time, low, high, open, close, volume]</c> (newest first) as bars. Pure.</summary>
    public static IReadOnlyList<OhlcBar> ReadCandles(string json)
    {
        var list = new List<OhlcBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an array gives an empty list, not null, so CandlesAsync treats
            // that page as having no bars.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // Rows that are short or lack an integer time are skipped; the row order is low,
                // high, open, close, volume, and it is rearranged into OhlcBar's
                // open-high-low-close order below.
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 6 || !row[0].TryGetInt64(out var t)) continue;
                if (!row[1].TryGetDecimal(out var low) || !row[2].TryGetDecimal(out var high) || !row[3].TryGetDecimal(out var open)
                    || !row[4].TryGetDecimal(out var close) || !row[5].TryGetDecimal(out var volume)) continue;
                list.Add(new OhlcBar(DateTimeOffset.FromUnixTimeSeconds(t), open, high, low, close, volume));
            }
        }
        catch (JsonException) { }
        // Sorting also runs after a JsonException, so the bars read before the bad JSON are still
        // returned, oldest first.
        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    private async Task<string?> GetAsync(string path, CancellationToken cancellationToken)
    {
        // Cleared first so that a successful call leaves LastError null.
        LastError = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            // Coinbase rejects requests without a User-Agent.
            request.Headers.TryAddWithoutValidation("User-Agent", "JalteTo/1.0");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A non-success status returns null with the numeric code; a timeout is told apart
            // from the caller's own cancellation because only the latter has the token cancelled.
            return response.IsSuccessStatusCode ? body : Fail<string?>($"Coinbase returned HTTP {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex) { return Fail<string?>("Could not reach Coinbase: " + ex.Message); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return Fail<string?>("Coinbase timed out"); }
    }

    /// <summary>
    /// default! gives null for every nullable type used here, so callers can return Fail directly
    /// as their failure value.
    /// </summary>
    private T Fail<T>(string error)
    {
        LastError = error;
        return default!;
    }

    /// <summary>
    /// Seconds precision in UTC, then URL-escaped so the colons survive inside the query string.
    /// </summary>
    private static string Iso(DateTimeOffset t) => Uri.EscapeDataString(t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

    /// <summary>Coinbase sends numbers as strings.</summary>
    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.String
            ? decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            : v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out d)) ? d : null;
}
