using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalteTo.Core.Market;

namespace JalteTo.Core.Crypto;

/// <summary>The backup crypto quotes the monitor falls back on while the live feed is down.</summary>
/// <remarks>
/// Two sources, tried in order:
///  1. ALPACA's latest crypto TRADE — one request for the whole basket; keys are sent only when both are set.
///  2. YAHOO's `BTC-USD`-shape quote (YahooMarketQuoteClient.FetchTickersAsync) for whatever Alpaca did not cover.
/// </remarks>
public sealed class CryptoBackupClient
{
    public const string AlpacaUrl = "https://data.alpaca.markets/v1beta3/crypto/us/latest/trades?symbols=";

    private readonly HttpClient _http;
    private readonly string? _keyId;
    private readonly string? _secret;

    /// <remarks>Optional Alpaca data-API credentials, sent only when both are set.</remarks>
    public CryptoBackupClient(HttpClient http, string? alpacaKeyId = null, string? alpacaSecret = null)
    {
        _http = http;
        _keyId = alpacaKeyId;
        _secret = alpacaSecret;
    }

    /// <summary>Which backup prices the most recent call actually used — or <c>null</c> when both missed.</summary>
    public string? LastSource { get; private set; }

    /// <summary>Why the Alpaca step of the last call failed — <c>null</c> when it answered.</summary>
    public string? LastError { get; private set; }

    /// <summary>Current spot price for each product, through one cascade.</summary>
    public async Task<IReadOnlyDictionary<string, decimal>> PricesAsync(IReadOnlyList<string> products, CancellationToken ct = default)
    {
        // Keys are matched case-insensitively, so a caller's "btc-usd" and a normalized "BTC-USD"
        // land on the same entry.
        var found = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Both status fields are reset on every call, so they only ever describe this call, even
        // when the basket is empty.
        LastError = null;
        LastSource = null;
        if (products.Count == 0) return found;

        // 1) Alpaca. ONE request for the whole basket; the credentials are optional.
        try
        {
            // The whole basket is joined with commas and escaped as a single query value, so
            // "BTC-USD,ETH-USD" is sent as "BTC/USD,ETH/USD" with the slashes and commas
            // percent-encoded.
            var url = AlpacaUrl + Uri.EscapeDataString(string.Join(",", products.Select(CryptoAsset.AlpacaSymbol)));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(_keyId) && !string.IsNullOrWhiteSpace(_secret))
            {
                req.Headers.Add("APCA-API-KEY-ID", _keyId);
                req.Headers.Add("APCA-API-SECRET-KEY", _secret);
            }

            // The linked source adds a 10-second limit on top of the caller's token; the filter
            // below tells the two apart by checking the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            using var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                foreach (var (symbol, price) in ParseAlpacaTrades(body))
                {
                    var product = CryptoAsset.Normalize(symbol);   // BTC/USD → BTC-USD, so the match is EXACT, not lenient
                    // Alpaca symbols not in the requested list are dropped, so the result never
                    // holds a product the caller did not ask for.
                    if (product is not null && products.Contains(product, StringComparer.OrdinalIgnoreCase))
                        found[product] = price;
                }
                if (found.Count > 0) LastSource = "Alpaca";
            }
            else
            {
                // Not fatal: the Yahoo step below still runs for the whole basket.
                LastError = $"Alpaca HTTP {(int)res.StatusCode}";
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            LastError = "Alpaca timed out";
        }
        catch (HttpRequestException ex)
        {
            LastError = $"Alpaca unreachable: {ex.Message}";
        }

        // 2) YAHOO for whatever Alpaca did not cover; only a price > 0 is taken.
        var missing = products.Where(p => !found.ContainsKey(p)).ToList();
        if (missing.Count > 0)
        {
            var yahoo = new YahooMarketQuoteClient(_http);
            var quotes = await yahoo.FetchTickersAsync(missing.Select(CryptoAsset.YahooSymbol).ToList(), ct).ConfigureAwait(false);
            foreach (var product in missing)
            {
                if (quotes.TryGetValue(CryptoAsset.YahooSymbol(product), out var q) && q.Price > 0)
                {
                    found[product] = q.Price;   // usable price only — NEVER a move figure
                    // Yields "Yahoo" alone, or "Alpaca + Yahoo" when both filled prices, and
                    // appends the suffix only once however many coins Yahoo fills.
                    LastSource = LastSource is null ? "Yahoo"
                        : LastSource.Contains("Yahoo") ? LastSource : LastSource + " + Yahoo";
                }
            }
        }
        return found;
    }

    /// <summary>Alpaca's latest-trade reply: <c>{"trades":{"BTC/USD":{"t":"…","p":43250.1234,"s":0.001,…}}}</c>. Pure.</summary>
    public static IReadOnlyList<(string Symbol, decimal Price)> ParseAlpacaTrades(string json)
    {
        var list = new List<(string, decimal)>();
        // Empty input and malformed JSON both give an empty list, so a bad body reads as "no
        // prices" and does not throw.
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("trades", out var trades) || trades.ValueKind != JsonValueKind.Object)
                return list;

            foreach (var item in trades.EnumerateObject())
            {
                if (item.Value.ValueKind != JsonValueKind.Object) continue;
                // Entries without a numeric "p", or with a price of zero or less, are skipped one
                // by one without rejecting the rest.
                if (item.Value.TryGetProperty("p", out var p) && p.TryGetDecimal(out var price) && price > 0)
                    list.Add((item.Name, price));
            }
        }
        catch (JsonException) { return Array.Empty<(string, decimal)>(); }
        return list;
    }
}
