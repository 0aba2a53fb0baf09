using System.Text.Json;

namespace JalteTo.Core.Market;

/// <summary>
/// FMP stable short quote: /stable/quote-short?symbol={symbol}&amp;apikey=…
/// On auth/plan failure FMP still returns HTTP 200 with an "Error Message" body — never treat that as data.
/// </summary>
public sealed class FmpMarketQuoteClient
{
    public const string QuoteShortUrl = "https://financialmodelingprep.com/stable/quote-short?symbol=";

    /// <summary>Stable single-symbol endpoint with richer fields (previousClose/change/changePercentage).</summary>
    public const string QuoteUrl = "https://financialmodelingprep.com/stable/quote?symbol=";

    /// <summary>Legacy v3 quote endpoint; takes comma-separated symbols in the path.</summary>
    public const string QuoteV3Url = "https://financialmodelingprep.com/api/v3/quote/";

    /// <summary>Batch endpoint: symbols comma separated in one request (sent 20 at a time).</summary>
    public const string BatchQuoteUrl = "https://financialmodelingprep.com/stable/batch-quote?symbols=";

    /// <summary>Stable Treasury curve (% yields, newest-first by date) — 10Y has no reliable quote symbol.</summary>
    public const string TreasuryRatesUrl = "https://financialmodelingprep.com/stable/treasury-rates";

    private readonly System.Net.Http.HttpClient _http;
    private readonly List<string> _errors = [];

    public IReadOnlyList<string> Errors => _errors;

    public FmpMarketQuoteClient(System.Net.Http.HttpClient http) => _http = http;

    /// <summary>Single-symbol fallbacks made after the batch endpoints, capped for API budget.</summary>
    public const int MaxSingleFallback = 25;

    /// <summary>Latest price per requested ticker (case preserved). Unparseable or unpriced symbols are
    /// simply absent. Tries the batch endpoints first, then per-symbol fallbacks for the remainder.</summary>
    public async Task<IReadOnlyDictionary<string, LiveQuote>> FetchTickersAsync(
        string? apiKey, IReadOnlyList<string> symbols, CancellationToken cancellationToken = default)
    {
        _errors.Clear();
        var found = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(apiKey)) { _errors.Add("FMP: no API key"); return found; }
        if (symbols.Count == 0) return found;
        var key = apiKey.Trim();

        for (var i = 0; i < symbols.Count; i += 20)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // At most 20 symbols per request. For example, 45 symbols make 3 chunks of 20, 20 and
            // 5.
            var batch = string.Join(",", symbols.Skip(i).Take(20));
            AddPrices(found, await GetAsync(BatchQuoteUrl, batch, key, cancellationToken).ConfigureAwait(false));
            // The v3 endpoint is tried only when the batch call left some of these 20 symbols
            // unanswered. This saves an API call per chunk when the batch succeeds.
            if (!symbols.Skip(i).Take(20).All(found.ContainsKey))
                AddPrices(found, await GetAsync(QuoteV3Url, batch, key, cancellationToken).ConfigureAwait(false));
        }

        // Per-symbol quotes for whatever the batch calls did not answer — capped, because every one is an API call per poll.
        var singles = 0;
        foreach (var symbol in symbols)
        {
            if (found.ContainsKey(symbol)) continue;
            // Checked before each single-symbol request. The 26th missing symbol stops the loop
            // and records how many were skipped.
            if (++singles > MaxSingleFallback)
            {
                _errors.Add($"FMP: skipped per-symbol fallback for {symbols.Count(s => !found.ContainsKey(s))} symbols (limit {MaxSingleFallback} per poll)");
                break;
            }
            cancellationToken.ThrowIfCancellationRequested();
            var body = await GetAsync(QuoteUrl, symbol, key, cancellationToken).ConfigureAwait(false);
            // The short-quote endpoint is called only when the richer stable quote added nothing
            // for this symbol.
            if (!AddPrices(found, body))
                AddPrices(found, await GetAsync(QuoteShortUrl, symbol, key, cancellationToken).ConfigureAwait(false));
        }

        return found;
    }

    private static bool AddPrices(Dictionary<string, LiveQuote> found, string? json)
    {
        var added = false;
        foreach (var (quoteSymbol, quote) in FmpQuoteParser.ReadPrices(json))
        {
            // Keys are the symbols as the response returns them. The case-insensitive dictionary
            // lets callers look them up in any case, and later answers overwrite earlier ones.
            found[quoteSymbol] = quote;
            added = true;
        }

        return added;
    }

    /// <summary>Latest quote per instrument, keyed by Folder. Prefers a short quote with a change; falls back to
    /// the stable quote, and for the 10-year yield to the treasury curve.</summary>
    public Task<IReadOnlyDictionary<string, MarketQuote>> FetchAsync(string? apiKey, CancellationToken cancellationToken = default) =>
        FetchAsync(apiKey, MarketInstruments.All, cancellationToken);

    public async Task<IReadOnlyDictionary<string, MarketQuote>> FetchAsync(
        string? apiKey, IEnumerable<MarketInstrument> instruments, CancellationToken cancellationToken = default)
    {
        _errors.Clear();
        var found = new Dictionary<string, MarketQuote>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(apiKey)) return found;

        var key = apiKey.Trim();
        foreach (var instrument in instruments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var q = await FetchOneAsync(instrument, key, cancellationToken).ConfigureAwait(false);
            if (q is not null) found[instrument.Folder] = q;
        }

        return found;
    }

    private async Task<MarketQuote?> FetchOneAsync(MarketInstrument instrument, string apiKey, CancellationToken cancellationToken)
    {
        var shortBody = await GetAsync(QuoteShortUrl, instrument.Symbol, apiKey, cancellationToken).ConfigureAwait(false);
        var parsed = string.IsNullOrWhiteSpace(shortBody) ? null : FmpQuoteParser.TryRead(shortBody, instrument.Folder, instrument.Symbol);
        // A short quote without a change value is kept as a fallback but not returned yet. The
        // stable quote may supply the change.
        if (parsed is not null && parsed.Change is not null) return parsed;

        var stableBody = await GetAsync(QuoteUrl, instrument.Symbol, apiKey, cancellationToken).ConfigureAwait(false);
        var stable = string.IsNullOrWhiteSpace(stableBody) ? null : FmpQuoteParser.TryRead(stableBody, instrument.Folder, instrument.Symbol);
        if (stable is not null) return stable;

        // US10Y has no reliable spot quote; treasury-rates' year10 column is the 10-year yield itself.
        return parsed is null && instrument.Folder == "TNX"
            ? await FetchTenYearYieldAsync(instrument, apiKey, cancellationToken).ConfigureAwait(false)
            : parsed;
    }

    /// <summary>Newest treasury-rates row's year10 (the 10Y % yield); change from the previous row when present.</summary>
    private async Task<MarketQuote?> FetchTenYearYieldAsync(MarketInstrument instrument, string apiKey, CancellationToken cancellationToken)
    {
        try
        {
            var url = $"{TreasuryRatesUrl}?apikey={Uri.EscapeDataString(apiKey)}";
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Note(TreasuryRatesUrl, instrument.Symbol, $"HTTP {(int)response.StatusCode} {Snip(body)}");
                return null;
            }
            var q = ParseTenYear(body, instrument);
            if (q is null) Note(TreasuryRatesUrl, instrument.Symbol, $"no year10 value {Snip(body)}");
            return q;
        }
        catch (HttpRequestException e) { Note(TreasuryRatesUrl, instrument.Symbol, $"network: {e.Message}"); return null; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { Note(TreasuryRatesUrl, instrument.Symbol, "timeout"); return null; }
    }

    /// <summary>The 10-year yield (year10) out of a treasury-rates payload: rows sorted newest-first by
    /// their date string, change taken from the next row down. Exposed for tests.</summary>
    public static MarketQuote? ParseTenYear(string? json, MarketInstrument instrument)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<(string Date, decimal Year10)>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (!row.TryGetProperty("date", out var d) || d.ValueKind != JsonValueKind.String) continue;
                // Rows without a positive numeric year10 are dropped before sorting, so a blank
                // newest row falls back to the latest priced date.
                if (!row.TryGetProperty("year10", out var y) || y.ValueKind != JsonValueKind.Number || !y.TryGetDecimal(out var value) || value <= 0) continue;
                rows.Add((d.GetString() ?? "", value));
            }
            if (rows.Count == 0) return null;
            // Ordinal comparison sorts yyyy-MM-dd strings by date, so the row order in the
            // response doesn't matter.
            rows.Sort((a, b) => string.CompareOrdinal(b.Date, a.Date)); // yyyy-MM-dd newest first
            // The change is the newest row minus the one before, e.g. 4.25 − 4.19 = 0.06. With a
            // single row the change stays null.
            decimal? change = rows.Count > 1 ? rows[0].Year10 - rows[1].Year10 : null;
            return new MarketQuote(instrument.Folder, instrument.Symbol, rows[0].Year10, change, DateTime.Now, "fmp");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>null on HTTP errors; the body (possibly an FMP error payload) otherwise.</summary>
    private async Task<string?> GetAsync(string baseUrl, string symbol, string apiKey, CancellationToken cancellationToken)
    {
        try
        {
            var url = BuildUrl(baseUrl, symbol, apiKey);
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Note(baseUrl, symbol, $"HTTP {(int)response.StatusCode} {Snip(body)}");
                return null;
            }

            // The body is still returned. The parser decides whether it holds prices, and the note
            // keeps the failure visible in Errors.
            if (body.Contains("Error Message", StringComparison.OrdinalIgnoreCase))
                Note(baseUrl, symbol, $"HTTP 200 {Snip(body)}"); // FMP auth/plan failures arrive this way
            return body;
        }
        catch (HttpRequestException e)
        {
            Note(baseUrl, symbol, $"network: {e.Message}");
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Note(baseUrl, symbol, "timeout");
            return null;
        }
    }

    private void Note(string baseUrl, string symbol, string detail)
    {
        // At most 20 entries per fetch. Later failures in the same call are dropped.
        if (_errors.Count >= 20) return; // keep the list bounded
        var endpoint = new Uri(baseUrl).AbsolutePath.TrimEnd('/');
        var first = symbol.Split(',')[0];
        _errors.Add($"FMP {endpoint} [{first}{(symbol.Contains(',') ? ",…" : "")}]: {detail}");
    }

    /// <summary>First 200 chars of an FMP error body; the apikey the request itself carried is scrubbed
    /// (some FMP messages echo the submitted URL).</summary>
    private static string Snip(string body)
    {
        // Newlines flattened so each error stays on one line.
        var s = (body ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Applied before truncating, so a key near the 200-character cut is still masked.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"apikey=[^&""\s]+", "apikey=***", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return s.Length <= 200 ? s : s[..200] + "…";
    }

    public static string BuildUrl(string baseUrl, string symbols, string apiKey)
    {
        // Each symbol is escaped on its own while the commas between them stay literal. Empty
        // entries, such as from a trailing comma, are dropped.
        var joined = string.Join(",", symbols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Uri.EscapeDataString));
        // Endpoints whose base already has a query string get the key appended with '&', and the
        // others with '?'.
        var separator = baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return baseUrl + joined + separator + "apikey=" + Uri.EscapeDataString(apiKey);
    }
}
