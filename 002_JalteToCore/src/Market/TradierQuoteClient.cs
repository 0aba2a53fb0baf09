/*
 * Fetches Tradier quotes for lists of symbols, 100 to a request, using a bearer token. Each
 * response is parsed into a LiveQuote per symbol. FetchAsync builds and sends each request itself
 * and merges the batches into one case-insensitive dictionary. ReadQuotes is static and does no
 * I/O, so it can parse saved responses.
 */
using System.Text.Json;

namespace JalteTo.Core.Market;

/// <summary>
/// Tradier's market quotes (api.tradier.com/v1/markets/quotes) with the user's bearer token.
/// Symbols go 100 to a request.
/// </summary>
public sealed class TradierQuoteClient
{
    public const string QuotesUrl = "https://api.tradier.com/v1/markets/quotes";

    private readonly HttpClient _http;

    public TradierQuoteClient(HttpClient http) => _http = http;

    /// <summary>
    /// Latest quote per ticker (keys case-insensitive). Unpriced symbols are absent; a missing token,
    /// an error status, or a network failure leaves that batch out.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LiveQuote>> FetchAsync(string? token, IReadOnlyList<string> symbols, CancellationToken cancellationToken = default)
    {
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        // A blank token or no symbols returns the empty dictionary without any request.
        if (string.IsNullOrWhiteSpace(token) || symbols.Count == 0) return found;
        for (var i = 0; i < symbols.Count; i += 100)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Network errors and timeouts drop this batch only; a cancellation from the caller's
            // token propagates.
            try
            {
                // The comma-joined list is escaped as a single query value.
                var list = Uri.EscapeDataString(string.Join(",", symbols.Skip(i).Take(100)));
                using var request = new HttpRequestMessage(HttpMethod.Get, QuotesUrl + "?symbols=" + list + "&greeks=false");
                // The token is trimmed before it is placed after "Bearer ".
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token.Trim());
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A non-success status moves on to the next batch without reading the body.
                if (!response.IsSuccessStatusCode) continue;
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A symbol returned by a later batch overwrites the earlier entry.
                foreach (var (symbol, quote) in ReadQuotes(body)) found[symbol] = quote;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        return found;
    }

    /// <summary>
    /// <c>{"quotes":{"quote": {…} or [{…}]}}</c>: price is <c>last</c>, with <c>bid</c>,
    /// <c>prevclose</c> and <c>trade_date</c> (epoch milliseconds). Pure.
    /// </summary>
    public static IReadOnlyDictionary<string, LiveQuote> ReadQuotes(string json)
    {
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any other shape (missing "quotes", a non-object "quotes", or no "quote") returns an
            // empty dictionary.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("quotes", out var quotes) || quotes.ValueKind != JsonValueKind.Object
                || !quotes.TryGetProperty("quote", out var quote))
                return found;
            // "quote" may be a single object or an array; a single object is treated as a one-item
            // list.
            var items = quote.ValueKind == JsonValueKind.Array ? quote.EnumerateArray().ToList() : [quote];
            foreach (var item in items)
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("symbol", out var s) || s.ValueKind != JsonValueKind.String) continue;
                var price = Num(item, "last");
                // Entries without a positive "last" are dropped.
                if (price is not > 0m) continue;
                // Symbols keep their case as sent, but the comparer still makes lookups
                // case-insensitive. A trade_date above 10^11 is read as milliseconds, and a
                // smaller one as seconds.
                found[s.GetString()!] = new LiveQuote(price.Value, Num(item, "bid"), Num(item, "prevclose"), QuoteTime.Read(item, false, "trade_date"));
            }
        }
        catch (JsonException) { }
        return found;
    }

    /// <summary>
    /// Only JSON numbers that fit a decimal are read; anything else gives null.
    /// </summary>
    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;
}
