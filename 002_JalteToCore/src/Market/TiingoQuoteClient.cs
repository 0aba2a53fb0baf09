/*
 * Fetches Tiingo IEX quotes in batches and turns the JSON array into LiveQuote values keyed by
 * ticker. FetchAsync and TestAsync both send their request through GetAsync, which adds the token
 * header and returns the status and body. ReadQuotes then parses the body without any network
 * access, so saved JSON can be fed to it directly. FetchAsync merges the batches into one
 * case-insensitive dictionary, and a batch that fails adds nothing.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using JalteTo.Core.Connections;

namespace JalteTo.Core.Market;

/// <summary>
/// Tiingo's IEX top-of-book endpoint (api.tiingo.com/iex), read with the user's token in the
/// Authorization header. Symbols go 100 to a request.
/// </summary>
public sealed class TiingoQuoteClient
{
    public const string IexUrl = "https://api.tiingo.com/iex/";

    private readonly HttpClient _http;

    public TiingoQuoteClient(HttpClient http) => _http = http;

    /// <summary>
    /// Latest quote per ticker (keys case-insensitive). Unpriced symbols are absent; a missing token,
    /// an error status, or a network failure leaves that batch out, so the caller keeps its readings.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LiveQuote>> FetchAsync(string? token, IReadOnlyList<string> symbols, CancellationToken cancellationToken = default)
    {
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        // A blank token or an empty symbol list returns the empty dictionary without sending any
        // request.
        if (string.IsNullOrWhiteSpace(token) || symbols.Count == 0) return found;
        // Batches of 100: for 250 symbols, i takes 0, 100 and 200, which sends 100, 100 and 50
        // tickers.
        for (var i = 0; i < symbols.Count; i += 100)
        {
            // Checked before each batch, so a cancelled poll throws instead of returning what the
            // earlier batches found.
            cancellationToken.ThrowIfCancellationRequested();
            // Network errors and timeouts drop only this batch; a cancellation that comes from the
            // caller's token is not caught and propagates.
            try
            {
                var (status, body) = await GetAsync(string.Join(",", symbols.Skip(i).Take(100)), token, cancellationToken).ConfigureAwait(false);
                // A non-OK status skips this batch. A ticker returned by a later batch overwrites
                // the earlier entry.
                if (status == HttpStatusCode.OK)
                    foreach (var (symbol, quote) in ReadQuotes(body)) found[symbol] = quote;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        return found;
    }

    /// <summary>Is the token accepted, and does IEX price AAPL with it?</summary>
    public async Task<ConnectionTestResult> TestAsync(string? token, CancellationToken cancellationToken = default)
    {
        // No request is sent without a token.
        if (string.IsNullOrWhiteSpace(token)) return ConnectionTestResult.Fail("Enter a Tiingo token first.");
        try
        {
            var (status, body) = await GetAsync("AAPL", token, cancellationToken).ConfigureAwait(false);
            // 401 and 403 are reported as a rejected token; any other non-OK status reports only
            // its code.
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return ConnectionTestResult.Fail("Tiingo rejected the token.");
            if (status != HttpStatusCode.OK) return ConnectionTestResult.Fail($"Tiingo returned HTTP {(int)status}.");
            // A 200 response alone is not enough: the test passes only if the body holds a priced
            // AAPL entry.
            return ReadQuotes(body).TryGetValue("AAPL", out var q)
                ? ConnectionTestResult.Ok("Connected. AAPL last $" + q.Price.ToString("0.00", CultureInfo.InvariantCulture))
                : ConnectionTestResult.Fail("Tiingo responded but sent no IEX price for AAPL.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a timeout becomes a failure result here; an HttpRequestException or the
            // caller's cancellation propagates to the caller.
            return ConnectionTestResult.Fail("Tiingo timed out.");
        }
    }

    private async Task<(HttpStatusCode, string)> GetAsync(string tickers, string token, CancellationToken cancellationToken)
    {
        // The whole comma-joined list is escaped as one query value, so the commas are sent
        // percent-encoded.
        using var request = new HttpRequestMessage(HttpMethod.Get, IexUrl + "?tickers=" + Uri.EscapeDataString(tickers));
        // The token is trimmed, and TryAddWithoutValidation adds the "Token …" value without
        // header-format parsing.
        request.Headers.TryAddWithoutValidation("Authorization", "Token " + token.Trim());
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The IEX array: price is <c>last</c>, else <c>tngoLast</c>; <c>prevClose</c>, <c>bidPrice</c>
    /// and <c>lastSaleTimestamp</c> (else <c>timestamp</c>) when present. Pure.
    /// </summary>
    public static IReadOnlyDictionary<string, LiveQuote> ReadQuotes(string json)
    {
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return found;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Entries that are not objects or that lack a string ticker are skipped.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("ticker", out var t) || t.ValueKind != JsonValueKind.String) continue;
                // A missing, null or non-numeric "last" falls back to "tngoLast".
                var price = Num(item, "last") ?? Num(item, "tngoLast");
                // A zero, negative or absent price drops the entry.
                if (price is not > 0m) continue;
                // Keys are upper-cased; if a ticker appears twice, the last entry wins.
                found[t.GetString()!.ToUpperInvariant()] = new LiveQuote(price.Value, Num(item, "bidPrice"), Num(item, "prevClose"),
                    QuoteTime.Read(item, false, "lastSaleTimestamp", "timestamp"));
            }
        }
        catch (JsonException) { }
        return found;
    }

    /// <summary>
    /// Only JSON numbers that fit a decimal count; strings, nulls and missing properties give null.
    /// </summary>
    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;
}
