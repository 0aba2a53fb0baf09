using System.Globalization;
using System.Net;
using System.Text.Json;
using JalteTo.Core.Display;
using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// Alpaca's stock *data* API (data.alpaca.markets/v2/stocks), read with Alpaca's IEX feed using the
/// Alpaca key pair. Symbols are requested in batches of 50.
///
/// Alpaca's `snapshots` response carries the last trade, the daily session bars, and the live minute
/// bar together — the price, the prior close, and the momentum candle — so one request covers what
/// would otherwise be several round-trips per symbol.
/// </summary>
public sealed class AlpacaQuoteClient
{
    /// <summary>
    /// Last-trade endpoint — the fallback when a snapshot batch yields no readable last trade.
    /// `u` carries Alpaca's trade correction/cancel code (e.g. "canceled", "incorrect"); a trade with
    /// one of those must not become the quote.
    /// </summary>
    public const string LatestTradesUrl = "https://data.alpaca.markets/v2/stocks/trades/latest";

    /// <summary>
    /// Snapshot endpoint — the preferred feed. One request carries `latestTrade`, `dailyBar`,
    /// `prevDailyBar`, and `minuteBar`. The entries may be wrapped in a `snapshots` object keyed by symbol.
    /// </summary>
    public const string SnapshotsUrl = "https://data.alpaca.markets/v2/stocks/snapshots";

    private readonly HttpClient _http;

    public AlpacaQuoteClient(HttpClient http) => _http = http;

    /// <summary>
    /// Latest quote for every symbol in one or more requests (batched 50 at a time).
    /// Unpriced symbols are simply absent from the result. Returns an empty map when keys are
    /// missing or everything failed, which the caller treats as “keep the current answer”.
    ///
    /// Snapshots first: when a snapshot batch yields no readable last trade at all, that batch
    /// falls back to the last-trade endpoint.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LiveQuote>> FetchAsync(
        string apiKey,
        string secretKey,
        IReadOnlyList<string> symbols,
        CancellationToken cancellationToken = default)
    {
        // Keys compare case-insensitively, so "aapl" and "AAPL" share one entry.
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(secretKey) || symbols.Count == 0)
            return found;

        for (var offset = 0; offset < symbols.Count; offset += 50)
        {
            // A caller's cancellation is allowed to escape between batches, unlike timeouts, which
            // are swallowed.
            cancellationToken.ThrowIfCancellationRequested();
            // For 120 symbols this makes three batches: offsets 0, 50 and 100, with 50, 50 and 20
            // symbols.
            var batch = symbols.Skip(offset).Take(50).ToArray();
            var list = "?feed=iex&symbols=" + Uri.EscapeDataString(string.Join(",", batch));
            try
            {
                var json = await GetAsync(SnapshotsUrl + list, apiKey, secretKey, cancellationToken).ConfigureAwait(false);
                var quotes = json is null
                    ? (IReadOnlyDictionary<string, LiveQuote>)new Dictionary<string, LiveQuote>()
                    : ReadSnapshots(json, DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime));
                // The fallback fires only when the whole batch priced nothing. If even one symbol
                // priced from snapshots, the others stay unpriced.
                if (quotes.Count == 0)
                {
                    json = await GetAsync(LatestTradesUrl + list, apiKey, secretKey, cancellationToken).ConfigureAwait(false);
                    // Fallback quotes carry no prior close or minute bar.
                    if (json is not null) quotes = ReadQuotes(json);
                }

                // A later batch overwrites an earlier entry for the same symbol.
                foreach (var (symbol, quote) in quotes) found[symbol] = quote;
            }
            catch (HttpRequestException)
            {
                // Network trouble: skip this batch, try the next, keep old readings.
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Timeout: skip this batch, try the next, keep old readings.
            }
            catch (InvalidOperationException)
            {
                // Payload trouble: skip this batch, try the next, keep old readings.
            }
        }

        return found;
    }

    /// <summary>
    /// GET an Alpaca data endpoint with the key pair, returning the body on a success status and null
    /// on any other status. Both live endpoints share this one authenticated GET.
    /// </summary>
    private async Task<string?> GetAsync(string url, string apiKey, string secretKey, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Both live endpoints authenticate via headers.
        request.Headers.TryAddWithoutValidation("APCA-API-KEY-ID", apiKey.Trim());
        request.Headers.TryAddWithoutValidation("APCA-API-SECRET-KEY", secretKey.Trim());
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status, including 401 and 403, becomes null, so bad keys look the same
        // as no data to FetchAsync.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Parse the snapshots response into quotes: the last trade as price and time, the previous
    /// completed session's close as yesterday, and the live minute bar. Pure — unit-testable.
    ///
    /// The entries may sit under a `snapshots` wrapper (an object keyed by ticker); a response without
    /// one is accepted too rather than dropped.
    /// Trade acceptance is shared with the trades reader (<see cref="TryPrice"/>): a canceled or
    /// malformed last trade fails the same way here as on the fallback route.
    /// </summary>
    public static Dictionary<string, LiveQuote> ReadSnapshots(string json, DateOnly easternToday)
    {
        var result = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root, such as an array or null, yields no quotes instead of throwing.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            var root = doc.RootElement;
            // Without the wrapper, the root's own properties are treated as ticker entries.
            // Non-object values are then skipped at the entry check below.
            if (root.TryGetProperty("snapshots", out var wrapper) && wrapper.ValueKind == JsonValueKind.Object)
                root = wrapper;

            foreach (var entry in root.EnumerateObject())
            {
                var snap = entry.Value;
                if (snap.ValueKind != JsonValueKind.Object) continue;
                // A snapshot with no usable last trade carries no price and is left out.
                if (!snap.TryGetProperty("latestTrade", out var trade) || !TryPrice(trade, out var price))
                    continue;

                // A later duplicate ticker key replaces the earlier one. BidPrice is always null
                // on this route.
                result[entry.Name] = new LiveQuote(
                    Price: price,
                    BidPrice: null,
                    PrevClose: PrevCloseFrom(snap, easternToday),
                    PriceAt: QuoteTime.Read(trade, stale: false, "t"),
                    MinuteBar: ReadMinuteBar(snap));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Unreadable payload — return the (possibly empty) map so the caller keeps its old readings.
        }

        return result;
    }

    /// <summary>
    /// Parse the live minute bar out of a snapshot entry. A missing bar, an unreadable timestamp, or a
    /// non-positive open/high/low/close returns null.
    /// </summary>
    public static JalteTo.Core.Files.OhlcBar? ReadMinuteBar(JsonElement snap)
    {
        if (snap.ValueKind != JsonValueKind.Object
            || !snap.TryGetProperty("minuteBar", out var bar)
            || bar.ValueKind != JsonValueKind.Object
            || !bar.TryGetProperty("t", out var tProp)
            || tProp.ValueKind != JsonValueKind.String
            || QuoteTime.Iso(tProp.GetString()) is not { } at)
            return null;

        var open = Num(bar, "o");
        var high = Num(bar, "h");
        var low = Num(bar, "l");
        var close = Num(bar, "c");
        // Num gives 0 for a missing field, so any absent price field rejects the bar. Volume is
        // not checked and may be 0.
        if (open <= 0m || high <= 0m || low <= 0m || close <= 0m)
            return null;

        return new JalteTo.Core.Files.OhlcBar(at, open, high, low, close, Num(bar, "v"));
    }

    /// <summary>
    /// Yesterday's close from a snapshot's two daily bars. When `dailyBar` is stamped for a session
    /// before today (Eastern), it is the last completed session and its close is yesterday. When it is
    /// stamped for today or later, or is missing, `prevDailyBar` supplies the close instead.
    /// </summary>
    private static decimal? PrevCloseFrom(JsonElement snap, DateOnly easternToday)
    {
        // The session date is compared in Eastern time. For example, a bar stamped 04:00Z on the
        // 9th, taken on the 10th, is before today, so it is the prior session and its close is
        // used.
        if (DailyBar(snap, "dailyBar") is { } current && current.Day < easternToday)
            return current.Close;
        // Returns null when prevDailyBar is missing or implausible, so the quote then has no prior
        // close.
        return DailyBar(snap, "prevDailyBar")?.Close;
    }

    /// <summary>One daily bar's session date (Eastern) and close, or null when absent or implausible.
    /// The stamp anchors <see cref="PrevCloseFrom"/> to the Eastern calendar day.</summary>
    private static (DateOnly Day, decimal Close)? DailyBar(JsonElement snap, string name)
    {
        if (!snap.TryGetProperty(name, out var bar) || bar.ValueKind != JsonValueKind.Object)
            return null;
        var close = Num(bar, "c");
        // The bar is implausible when the close is not positive or the stamp fails to parse. A
        // stamp without an offset is taken as UTC before conversion to Eastern.
        return close > 0m
            && bar.TryGetProperty("t", out var stamp)
            && stamp.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(stamp.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
                ? (DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, Display.MarketClock.Eastern).DateTime), close)
                : null;
    }

    /// <summary>Is the key pair accepted by Alpaca? (HTTP 401/403 means rejected.)</summary>
    public async Task<JalteTo.Core.Connections.ConnectionTestResult> TestAsync(
        string apiKey, string secretKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(secretKey))
            return JalteTo.Core.Connections.ConnectionTestResult.Fail("Enter Alpaca API key and secret first.");

        try
        {
            // The probe asks for one well-known symbol on the IEX feed, so success also confirms
            // that feed returns data.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                LatestTradesUrl + "?feed=iex&symbols=AAPL");
            // The key pair travels as headers.
            request.Headers.TryAddWithoutValidation("APCA-API-KEY-ID", apiKey.Trim());
            request.Headers.TryAddWithoutValidation("APCA-API-SECRET-KEY", secretKey.Trim());
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status checks. It is only parsed on success.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Rejection is checked first so it gets its own message rather than the generic HTTP
            // error.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return JalteTo.Core.Connections.ConnectionTestResult.Fail("Alpaca rejected the key or secret.");
            if (!response.IsSuccessStatusCode)
                return JalteTo.Core.Connections.ConnectionTestResult.Fail($"Alpaca returned HTTP {(int)response.StatusCode}.");

            // A success status with no AAPL trade still fails, since accepted keys are not enough
            // to show prices flow.
            return ReadQuotes(body).TryGetValue("AAPL", out var quote)
                ? JalteTo.Core.Connections.ConnectionTestResult.Ok("Connected. AAPL last $" + quote.Price.ToString("0.00", CultureInfo.InvariantCulture))
                : JalteTo.Core.Connections.ConnectionTestResult.Fail("Alpaca responded but sent no IEX last trade for AAPL.");
        }
        catch (HttpRequestException)
        {
            return JalteTo.Core.Connections.ConnectionTestResult.Fail("Could not reach Alpaca.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return JalteTo.Core.Connections.ConnectionTestResult.Fail("Alpaca timed out.");
        }
    }

    /// <summary>
    /// Parse the {"trades": {SYM: {...}}} response into standalone prices — no prior close or minute
    /// bar exists here. Pure, so it is unit-testable.
    /// </summary>
    public static IReadOnlyDictionary<string, LiveQuote> ReadQuotes(string json)
    {
        var result = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("trades", out var trades)
                || trades.ValueKind != JsonValueKind.Object)
                return result;

            // Duplicate symbols keep the last entry. These quotes have no bid, no prior close and
            // no minute bar.
            foreach (var symbol in trades.EnumerateObject())
                if (TryPrice(symbol.Value, out var price))
                    result[symbol.Name] = new LiveQuote(price, null, null, QuoteTime.Read(symbol.Value, stale: false, "t"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Unreadable payload — return what was read so far.
        }

        return result;
    }

    /// <summary>Alpaca prices arrive as JSON numbers; a string form is tolerated too.</summary>
    private static bool TryPrice(JsonElement trade, out decimal price)
    {
        price = 0m;
        if (trade.ValueKind != JsonValueKind.Object)
            return false;

        // A corrected or cancelled trade is no longer the security's last sale — its price must
        // never become the quote.
        if (trade.TryGetProperty("u", out var code)
            && code.ValueKind == JsonValueKind.String
            && (string.Equals(code.GetString(), "canceled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code.GetString(), "incorrect", StringComparison.OrdinalIgnoreCase)))
            return false;

        price = Num(trade, "p");
        // A zero, negative, missing or unparseable price rejects the trade, because Num gives 0 in
        // those cases.
        return price > 0m;
    }

    /// <summary>
    /// Returns 0 for anything missing or unreadable, and callers treat 0 as absent. A number too
    /// big for decimal also gives 0.
    /// </summary>
    private static decimal Num(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return 0m;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        // String numbers are parsed with invariant culture, so "12.50" works on any locale but
        // "12,50" does not parse.
        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
            return p;
        return 0m;
    }
}
