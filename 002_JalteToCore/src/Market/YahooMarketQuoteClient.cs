using System.Text.Json;

namespace JalteTo.Core.Market;

/// <summary>
/// Yahoo Finance's public chart endpoint (v8/finance/chart/{symbol}), one request per symbol: the
/// keyless fallback for header market values and for ticker prices. Index symbols start with "^",
/// continuous futures end in "=F" (which run ~10 minutes behind, see <see cref="QuoteAge"/>).
/// </summary>
public sealed class YahooMarketQuoteClient
{
    public const string ChartUrl = "https://query1.finance.yahoo.com/v8/finance/chart/";

    private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SP500"] = "^GSPC", ["NASDAQ"] = "^IXIC", ["DOW"] = "^DJI", ["RUT"] = "^RUT", ["VIX"] = "^VIX", ["TNX"] = "^TNX",
        ["ES"] = "ES=F", ["NQ"] = "NQ=F", ["RTY"] = "RTY=F", ["GOLD"] = "GC=F", ["OIL"] = "CL=F",
        ["BTC"] = "BTC-USD", ["ETH"] = "ETH-USD",
    };

    private readonly HttpClient _http;
    private readonly List<string> _errors = [];

    public YahooMarketQuoteClient(HttpClient http) => _http = http;

    /// <summary>Failures of the last fetch, one line each (at most 20).</summary>
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>Yahoo's symbol for a header instrument folder; null when Yahoo has none mapped.</summary>
    public static string? SymbolFor(string? folder) => folder is not null && Symbols.TryGetValue(folder.Trim(), out var s) ? s : null;

    /// <summary>Latest quote per instrument, keyed by folder; instruments Yahoo did not price are absent.</summary>
    public async Task<IReadOnlyDictionary<string, MarketQuote>> FetchAsync(IEnumerable<MarketInstrument> instruments, CancellationToken cancellationToken = default)
    {
        _errors.Clear();
        var found = new Dictionary<string, MarketQuote>(StringComparer.OrdinalIgnoreCase);
        foreach (var instrument in instruments)
        {
            var symbol = SymbolFor(instrument.Folder) ?? instrument.Symbol;
            if (await FetchOneAsync(symbol, cancellationToken).ConfigureAwait(false) is not { } q) continue;
            found[instrument.Folder] = new MarketQuote(instrument.Folder, symbol, q.Price, q.DailyChange(), q.PriceAt?.UtcDateTime, "yahoo");
        }
        return found;
    }

    /// <summary>Latest price per ticker, keyed by the symbol as asked; unpriced symbols are absent.</summary>
    public async Task<IReadOnlyDictionary<string, LiveQuote>> FetchTickersAsync(IReadOnlyList<string> symbols, CancellationToken cancellationToken = default)
    {
        _errors.Clear();
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (await FetchOneAsync(symbol, cancellationToken).ConfigureAwait(false) is { } q) found[symbol] = q;
        return found;
    }

    private async Task<LiveQuote?> FetchOneAsync(string symbol, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ChartUrl + Uri.EscapeDataString(symbol.Trim()) + "?interval=1d&range=1d");
            // Yahoo refuses requests without a browser-like agent.
            request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 JalteTo/1.0");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) { Note(symbol, $"HTTP {(int)response.StatusCode}"); return null; }
            var quote = ReadChart(body);
            if (quote is null) Note(symbol, "no price in the reply");
            return quote;
        }
        catch (HttpRequestException e) { Note(symbol, "network: " + e.Message); return null; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { Note(symbol, "timeout"); return null; }
    }

    /// <summary>The chart reply's meta block as a quote: regularMarketPrice, the previous close, and regularMarketTime. Pure.</summary>
    public static LiveQuote? ReadChart(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("chart", out var chart) || chart.ValueKind != JsonValueKind.Object
                || !chart.TryGetProperty("result", out var results) || results.ValueKind != JsonValueKind.Array
                || results.GetArrayLength() == 0 || !results[0].TryGetProperty("meta", out var meta) || meta.ValueKind != JsonValueKind.Object)
                return null;
            if (Num(meta, "regularMarketPrice") is not { } price || price <= 0m) return null;
            var prev = Num(meta, "chartPreviousClose") ?? Num(meta, "previousClose");
            return new LiveQuote(price, null, prev is > 0m ? prev : null, QuoteTime.Read(meta, false, "regularMarketTime"));
        }
        catch (JsonException) { return null; }
    }

    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;

    private void Note(string symbol, string detail)
    {
        if (_errors.Count < 20) _errors.Add($"Yahoo [{symbol}]: {detail}");
    }
}
