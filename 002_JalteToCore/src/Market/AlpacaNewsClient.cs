/*
 * Sends one authenticated GET to Alpaca's news endpoint for a set of symbols and turns the JSON
 * body into NewsItem records. FetchAsync reports missing keys, a non-success status, network
 * trouble, timeouts and unparseable JSON as an error string with an empty list, and an empty
 * symbol list gives an empty list with no error. Read is static and parses a body on its own, so
 * it can be used without any HTTP call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Market;

/// <summary>
/// Fetches company news from Alpaca for a set of symbols. The request carries the symbols plus a
/// `since` timestamp so only items newer than that come back.
/// </summary>
public sealed class AlpacaNewsClient
{
    public const string NewsUrl = "https://data.alpaca.markets/v1beta1/news";

    private readonly HttpClient _http;

    public AlpacaNewsClient(HttpClient http) => _http = http;

    public async Task<(IReadOnlyList<NewsItem> Items, string? Error)> FetchAsync(
        string apiKey, string secretKey, IReadOnlyList<string> symbols, DateTimeOffset since,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(secretKey))
            return (Array.Empty<NewsItem>(), "no Alpaca keys (Settings → market-data keys)");
        if (symbols.Count == 0)
            return (Array.Empty<NewsItem>(), null);

        // Only the first 50 symbols are sent, and with limit=50 and sort=desc at most the 50
        // newest items return. The since value is rendered in UTC, e.g. 09:30 at -04:00 becomes
        // 13:30:00Z.
        var url = NewsUrl +
            "?symbols=" + Uri.EscapeDataString(string.Join(",", symbols.Take(50))) +
            "&start=" + Uri.EscapeDataString(since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)) +
            "&limit=50&sort=desc&include_content=false&exclude_contentless=false";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Trimming keeps stray pasted whitespace out of the auth headers.
            request.Headers.TryAddWithoutValidation("APCA-API-KEY-ID", apiKey.Trim());
            request.Headers.TryAddWithoutValidation("APCA-API-SECRET-KEY", secretKey.Trim());
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (Array.Empty<NewsItem>(), $"Alpaca news: HTTP {(int)response.StatusCode}");
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return (Read(json), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A cancellation requested by the caller also lands here and comes back as an error
            // string.
            return (Array.Empty<NewsItem>(), "Alpaca news: " + ex.Message);
        }
    }

    /// <summary>Parse an Alpaca /v1beta1/news response body. Pure — unit-testable.</summary>
    public static List<NewsItem> Read(string json)
    {
        var items = new List<NewsItem>();
        using var doc = JsonDocument.Parse(json);
        // A body without a news array gives an empty list, while malformed JSON throws from Parse,
        // which FetchAsync catches.
        if (!doc.RootElement.TryGetProperty("news", out var news) || news.ValueKind != JsonValueKind.Array)
            return items;

        foreach (var element in news.EnumerateArray())
        {
            // Missing or non-string properties read as an empty string, so later steps never see
            // null.
            string S(string name) =>
                element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            var headline = S("headline").Trim();
            if (headline.Length == 0) continue;
            // An id that is a string or not a whole number also drops the item.
            if (!element.TryGetProperty("id", out var idProp) || !idProp.TryGetInt64(out var id)) continue;

            // An unparseable created_at falls back to the current time, and a stamp without an
            // offset is read as UTC.
            var created = DateTimeOffset.TryParse(S("created_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedCreated)
                ? parsedCreated
                : DateTimeOffset.UtcNow;

            // Non-string and empty symbol entries are dropped.
            var symbols = element.TryGetProperty("symbols", out var symsProp) && symsProp.ValueKind == JsonValueKind.Array
                ? symsProp.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : [];

            // The first letter is upper-cased, e.g. "wire" becomes "Wire", and an empty source
            // becomes "news".
            var source = S("source");
            items.Add(new NewsItem(
                Id: id,
                Headline: headline,
                // The summary may carry HTML — strip tags for the feed card's one-line blurb.
                Summary: StripTags(S("summary")),
                Source: source.Length > 0 ? char.ToUpperInvariant(source[0]) + source[1..] : "news",
                At: created,
                Symbols: symbols,
                Url: S("url")));
        }
        return items;
    }

    /// <summary>Drop HTML tags and collapse whitespace so a body can serve as a one-line feed-card blurb.</summary>
    private static string StripTags(string s) =>
        Regex.Replace(Regex.Replace(s, "<[^>]+>", " "), @"\s+", " ").Trim();
}
