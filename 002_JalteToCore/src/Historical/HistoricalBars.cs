/*
 * Turns daily and five-minute price history into bar lists from one of three sources: the Yahoo
 * Finance chart API, the Financial Modeling Prep API, or CSV files under a local data root. The
 * source is chosen by a name matched without regard to case. FetchAsync and FetchFiveMinuteAsync
 * pick the source and build the request URL, then send it through GetAsync, which hands FMP
 * addresses to FmpThrottle and fetches the rest directly. The JSON is parsed by ReadYahooChart,
 * ReadYahooOhlc, ReadFmpFull or IntradayBarParser. The parsers here return an empty or partial
 * list instead of throwing on malformed JSON, and each sorts its result oldest first. The class
 * holds no state; the caller supplies the HttpClient, for example one made by CreateClient.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.Core.Historical;

/// <summary>
/// Loads daily closes from Yahoo Finance, Financial Modeling Prep, or local CSV under <c>data/</c>.
/// </summary>
public static class HistoricalBars
{
    /// <summary>
    /// Daily endpoint; FetchFmpAsync appends the escaped symbol and query string directly, so the
    /// trailing slash is part of the path.
    /// </summary>
    public const string FmpFullUrl = "https://financialmodelingprep.com/api/v3/historical-price-full/";
    /// <summary>FMP free tier: only the five-minute intraday chart endpoint works (wide symbol coverage).</summary>
    public const string FmpFiveMinUrl = "https://financialmodelingprep.com/api/v3/historical-chart/5min/";
    /// <summary>
    /// Shared by daily and five-minute Yahoo requests; only the query string differs.
    /// </summary>
    public const string YahooChartUrl = "https://query1.finance.yahoo.com/v8/finance/chart/";
    /// <summary>
    /// Yahoo symbol of the S&amp;P 500 index; LoadLocal and FindSandP treat it, SPX and SP500 alike
    /// when looking for local files.
    /// </summary>
    public const string Spx = "^GSPC";

    /// <summary>
    /// Dispatches on source: yahoo and fmp are matched ignoring case, and any other value reads
    /// local CSV from dataRoot. Branches ignore the arguments they do not need, so fmpKey matters
    /// only for fmp.
    /// </summary>
    public static async Task<IReadOnlyList<HistoricalDailyBar>> FetchAsync(
        HttpClient http,
        string source,
        string symbol,
        string dataRoot,
        string? fmpKey,
        CancellationToken cancellationToken = default)
    {
        if (string.Equals(source, "yahoo", StringComparison.OrdinalIgnoreCase))
            return await FetchYahooAsync(http, symbol, cancellationToken).ConfigureAwait(false);
        if (string.Equals(source, "fmp", StringComparison.OrdinalIgnoreCase))
            return await FetchFmpAsync(http, symbol, fmpKey, cancellationToken).ConfigureAwait(false);
        return LoadLocal(dataRoot, symbol);
    }

    /// <summary>
    /// Recent ~5-minute OHLC for calendar calibration (RVOL / extension). Yahoo uses <c>range=10d&amp;interval=5m</c>
    /// (ignores FMP throttle). FMP uses the five-minute chart path, distinct from the throttled daily endpoint.
    /// Local falls back to the data folder.
    /// </summary>
    public static async Task<IReadOnlyList<OhlcBar>> FetchFiveMinuteAsync(
        HttpClient http,
        string source,
        string symbol,
        string dataRoot,
        string? fmpKey,
        CancellationToken cancellationToken = default)
    {
        if (string.Equals(source, "yahoo", StringComparison.OrdinalIgnoreCase))
        {
            // Ten days of five-minute bars; the symbol is trimmed, then escaped, so a symbol such
            // as ^GSPC stays valid in the path.
            var url = YahooChartUrl + Uri.EscapeDataString(symbol.Trim()) + "?interval=5m&range=10d";
            var json = await GetAsync(http, url, cancellationToken).ConfigureAwait(false);
            return ReadYahooOhlc(json);
        }

        if (string.Equals(source, "fmp", StringComparison.OrdinalIgnoreCase))
        {
            // Checked before the URL is built, so no request is sent without a key.
            if (string.IsNullOrWhiteSpace(fmpKey))
                throw new InvalidOperationException("Financial Modeling Prep key is missing. Add it under Data feeds.");
            // The window is computed from the UTC date, and from is 16 calendar days before to,
            // whatever the local hour.
            var to = DateTime.UtcNow.Date;
            var from = to.AddDays(-16);
            var url = FmpFiveMinUrl + Uri.EscapeDataString(symbol.Trim())
                + "?from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "&to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "&apikey=" + Uri.EscapeDataString(fmpKey.Trim());
            var json = await GetAsync(http, url, cancellationToken).ConfigureAwait(false);
            return IntradayBarParser.ReadFmpChart(json);
        }

        // Any source other than yahoo or fmp reads five-minute CSV files from the data folder.
        return LoadLocalFiveMinute(dataRoot, symbol);
    }

    /// <summary>Recent 5-min bars from <c>data/&lt;symbol&gt;/data/YYYYMMDD/historical_5min.csv</c>.</summary>
    public static IReadOnlyList<OhlcBar> LoadLocalFiveMinute(string dataRoot, string ticker)
    {
        // Bars from all qualifying day folders are gathered here and sorted by time only at the
        // end.
        var list = new List<OhlcBar>();
        foreach (var root in new[] { dataRoot })
        {
            // Expected layout is root/ticker/data/day/historical_5min.csv; a missing ticker folder
            // gives an empty list.
            var dir = Path.Combine(root, ticker, "data");
            if (!Directory.Exists(dir))
                continue;

            // Counts only day folders that contributed bars; a folder with no file or no rows does
            // not count toward the limit of seven.
            var n = 0;
            // Ordinal descending order on eight-digit names puts the newest day first when names
            // are year, month, day.
            foreach (var day in Directory.EnumerateDirectories(dir)
                .Where(d =>
                {
                    // Only names of exactly eight digits qualify; a name of seven digits or one
                    // containing a letter is skipped.
                    var n = Path.GetFileName(d);
                    return n.Length == 8 && n.All(char.IsDigit);
                })
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
            {
                var path = Path.Combine(day, "historical_5min.csv");
                if (!File.Exists(path))
                    continue;

                var bars = SessionBars.FromRows(SimpleCsv.ReadRows(path));
                if (bars.Count == 0)
                    continue;

                list.AddRange(bars);
                // Stops after seven contributing days; with ten usable folders, only the newest
                // seven are merged.
                if (++n >= 7)
                    break;
            }

            if (list.Count > 0)
                break;
        }

        // Folders were read newest first, so the merged bars are re-sorted ascending by time.
        return list.OrderBy(b => b.Time).ToList();
    }

    /// <summary>
    /// Uses the file that TickerDayFiles.FindLatestFile returns for historical_data.csv. Only when
    /// that finds nothing and the ticker is an S&amp;P alias does it fall back to the newest
    /// Correlation CSV.
    /// </summary>
    public static IReadOnlyList<HistoricalDailyBar> LoadLocal(string dataRoot, string ticker)
    {
        var path = TickerDayFiles.FindLatestFile(dataRoot, ticker, "historical_data.csv");
        if (path is null && string.Equals(ticker, Spx, StringComparison.OrdinalIgnoreCase)
                         || path is null && string.Equals(ticker, "SPX", StringComparison.OrdinalIgnoreCase)
                         || path is null && string.Equals(ticker, "SP500", StringComparison.OrdinalIgnoreCase))
            path = FindSandP(dataRoot, ticker);
        // No file gives an empty array rather than null or an exception.
        if (path is null)
            return Array.Empty<HistoricalDailyBar>();
        return ReadCsv(path);
    }

    public static IReadOnlyList<HistoricalDailyBar> ReadCsv(string path)
    {
        var rows = SimpleCsv.ReadRows(path);
        var bars = new List<HistoricalDailyBar>();
        foreach (var row in rows)
        {
            var dateText = SimpleCsv.Text(row, "date", "Date") ?? "";
            // Tries the invariant culture first, then the current culture; a row whose date parses
            // under neither is dropped.
            if (!DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
                && !DateTime.TryParse(dateText, out d))
                continue;
            // A row with no close under Close, close or adjClose is dropped; open, high and low
            // then fall back to the close, and volume to zero.
            var close = SimpleCsv.Num(row, "Close", "close", "adjClose");
            if (close is null)
                continue;
            var open = SimpleCsv.Num(row, "Open", "open") ?? close.Value;
            var high = SimpleCsv.Num(row, "High", "high") ?? close.Value;
            var low = SimpleCsv.Num(row, "Low", "low") ?? close.Value;
            var vol = SimpleCsv.Num(row, "Volume", "volume", "unadjustedVolume") ?? 0m;
            // Left null when the file has no adjusted close column or value.
            var adj = SimpleCsv.Num(row, "AdjClose", "adjClose", "Adj Close");
            // Only the calendar date is kept, so any time part in the CSV is discarded.
            bars.Add(new HistoricalDailyBar(d.Date, open, high, low, close.Value, vol, adj));
        }

        bars.Sort(static (a, b) => a.Date.CompareTo(b.Date));
        return bars;
    }

    /// <summary>FMP <c>historical-price-full</c> JSON (object with <c>historical</c> or bare array).</summary>
    public static IReadOnlyList<HistoricalDailyBar> ReadFmpFull(string json)
    {
        var list = new List<HistoricalDailyBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            JsonElement arr;
            // Accepts either shape; any other root, such as an object without a historical array,
            // yields an empty list.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("historical", out arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    if (TryFmpBar(item, out var bar))
                        list.Add(bar);
                }
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    if (TryFmpBar(item, out var bar))
                        list.Add(bar);
                }
            }
        }
        catch (JsonException)
        {
            // Returns the list as it stands, which is empty when the document itself cannot be
            // parsed.
            return list;
        }

        list.Sort(static (a, b) => a.Date.CompareTo(b.Date));
        return list;
    }

    public static IReadOnlyList<HistoricalDailyBar> ReadYahooChart(string json)
    {
        var list = new List<HistoricalDailyBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("chart", out var chart) || !chart.TryGetProperty("result", out var results)
                || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
                return list;

            // Only the first result and, below, the first quote object are read.
            var result = results[0];
            if (!result.TryGetProperty("timestamp", out var ts) || ts.ValueKind != JsonValueKind.Array)
                return list;

            if (!result.TryGetProperty("indicators", out var indicators)
                || !indicators.TryGetProperty("quote", out var quotes)
                || quotes.ValueKind != JsonValueKind.Array || quotes.GetArrayLength() == 0)
                return list;

            var quote = quotes[0];
            // Each series is a nullable array aligned index for index with timestamp; ArrayOf
            // keeps unparseable entries as null so positions stay aligned.
            var opens = ArrayOf(quote, "open");
            var highs = ArrayOf(quote, "high");
            var lows = ArrayOf(quote, "low");
            var closes = ArrayOf(quote, "close");
            var vols = ArrayOf(quote, "volume");
            decimal?[]? adjCloses = null;
            // Adjusted closes sit in a separate indicators.adjclose array; when it is absent,
            // every bar's adjusted close stays null.
            if (indicators.TryGetProperty("adjclose", out var adjArr) && adjArr.ValueKind == JsonValueKind.Array
                && adjArr.GetArrayLength() > 0)
                adjCloses = ArrayOf(adjArr[0], "adjclose");

            var n = ts.GetArrayLength();
            for (var i = 0; i < n; i++)
            {
                // A timestamp is skipped when it is not an integer or its close is missing or
                // null; the other series may be short or null and fall back per bar.
                if (!ts[i].TryGetInt64(out var unix) || closes is null || i >= closes.Length || closes[i] is null)
                    continue;
                var close = closes[i]!.Value;
                // Unix seconds become a UTC calendar date, dropping the time of day.
                var dt = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.Date;
                // Example: open null and close 101.5 gives open 101.5; a missing volume entry
                // gives 0.
                var open = opens is not null && i < opens.Length ? opens[i] ?? close : close;
                var high = highs is not null && i < highs.Length ? highs[i] ?? close : close;
                var low = lows is not null && i < lows.Length ? lows[i] ?? close : close;
                var vol = vols is not null && i < vols.Length ? vols[i] ?? 0m : 0m;
                decimal? adj = adjCloses is not null && i < adjCloses.Length ? adjCloses[i] : null;
                list.Add(new HistoricalDailyBar(dt, open, high, low, close, vol, adj));
            }
        }
        catch (JsonException)
        {
            return list;
        }

        list.Sort(static (a, b) => a.Date.CompareTo(b.Date));
        return list;
    }

    /// <summary>
    /// Same walk as ReadYahooChart, but keeps the full timestamp as a UTC DateTimeOffset and never
    /// sets an adjusted close.
    /// </summary>
    public static IReadOnlyList<OhlcBar> ReadYahooOhlc(string json)
    {
        var list = new List<OhlcBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("chart", out var chart) || !chart.TryGetProperty("result", out var results)
                || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
                return list;

            var result = results[0];
            if (!result.TryGetProperty("timestamp", out var ts) || ts.ValueKind != JsonValueKind.Array)
                return list;

            if (!result.TryGetProperty("indicators", out var indicators)
                || !indicators.TryGetProperty("quote", out var quotes)
                || quotes.ValueKind != JsonValueKind.Array || quotes.GetArrayLength() == 0)
                return list;

            var quote = quotes[0];
            var opens = ArrayOf(quote, "open");
            var highs = ArrayOf(quote, "high");
            var lows = ArrayOf(quote, "low");
            var closes = ArrayOf(quote, "close");
            var vols = ArrayOf(quote, "volume");

            var n = ts.GetArrayLength();
            for (var i = 0; i < n; i++)
            {
                if (!ts[i].TryGetInt64(out var unix) || closes is null || i >= closes.Length || closes[i] is null)
                    continue;
                var close = closes[i]!.Value;
                var t = DateTimeOffset.FromUnixTimeSeconds(unix);
                var open = opens is not null && i < opens.Length ? opens[i] ?? close : close;
                var high = highs is not null && i < highs.Length ? highs[i] ?? close : close;
                var low = lows is not null && i < lows.Length ? lows[i] ?? close : close;
                var vol = vols is not null && i < vols.Length ? vols[i] ?? 0m : 0m;
                list.Add(new OhlcBar(t, open, high, low, close, vol, null));
            }
        }
        catch (JsonException)
        {
            return list;
        }

        list.Sort(static (a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    public static async Task<IReadOnlyList<HistoricalDailyBar>> FetchFmpAsync(
        HttpClient http,
        string symbol,
        string? apiKey,
        CancellationToken cancellationToken)
    {
        // A blank key throws InvalidOperationException before anything is sent; otherwise the key
        // is trimmed and escaped into the query string.
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Financial Modeling Prep key is missing. Add it under Data feeds.");

        var url = FmpFullUrl + Uri.EscapeDataString(symbol.Trim())
            + "?timeseries=750&apikey=" + Uri.EscapeDataString(apiKey.Trim());
        var json = await GetAsync(http, url, cancellationToken).ConfigureAwait(false);
        return ReadFmpFull(json);
    }

    public static async Task<IReadOnlyList<HistoricalDailyBar>> FetchYahooAsync(
        HttpClient http,
        string symbol,
        CancellationToken cancellationToken)
    {
        // Two years of daily bars; div%7Csplit is the percent-encoded form of div|split, asking
        // for dividend and split events.
        var url = YahooChartUrl + Uri.EscapeDataString(symbol.Trim())
            + "?interval=1d&range=2y&events=div%7Csplit";

        var json = await GetAsync(http, url, cancellationToken).ConfigureAwait(false);
        return ReadYahooChart(json);
    }

    /// <summary>
    /// Returns a new client that the caller owns; the 30-second timeout, user agent and JSON Accept
    /// header apply to every request made with it.
    /// </summary>
    public static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("JalteTo/1.0");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    static async Task<string> GetAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        // FMP addresses go through FmpThrottle and never reach the status check below.
        if (FmpThrottle.IsFmpUrl(url))
            return await FmpThrottle.GetStringAsync(http, url, cancellationToken).ConfigureAwait(false);

        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check; a non-success status raises
        // InvalidOperationException naming the status code and URL.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("HTTP " + (int)response.StatusCode + " for " + url);
        return body;
    }

    static bool TryFmpBar(JsonElement item, out HistoricalDailyBar bar)
    {
        bar = default;
        // An element that is not an object or has no date property is rejected.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("date", out var dateEl))
            return false;
        var dateText = dateEl.GetString();
        // The date must be a non-blank string that parses under the invariant culture.
        if (string.IsNullOrWhiteSpace(dateText)
            || !DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return false;
        // Close comes from close, else adjClose; example: with only adjClose 50 present, both
        // close and adjusted close become 50.
        if (!Dec(item, "close", out var close) && !Dec(item, "adjClose", out close))
            return false;
        // A missing or unparseable field leaves zero, because Dec returns zero in its out value on
        // failure.
        Dec(item, "open", out var open);
        Dec(item, "high", out var high);
        Dec(item, "low", out var low);
        Dec(item, "volume", out var vol);
        decimal? adj = Dec(item, "adjClose", out var adjClose) ? adjClose : null;
        // A zero open, high or low, whether missing or actually zero in the JSON, is replaced by
        // the close; volume keeps zero.
        if (open == decimal.Zero)
            open = close;
        if (high == decimal.Zero)
            high = close;
        if (low == decimal.Zero)
            low = close;
        bar = new HistoricalDailyBar(d.Date, open, high, low, close, vol, adj);
        return true;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, so "1,234.5"
    /// reads as 1234.5; anything else returns false with zero.
    /// </summary>
    static bool Dec(JsonElement item, string name, out decimal value)
    {
        value = default;
        if (!item.TryGetProperty(name, out var el))
            return false;
        if (el.ValueKind == JsonValueKind.Number)
            return el.TryGetDecimal(out value);
        return el.ValueKind == JsonValueKind.String
               && decimal.TryParse(el.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    static decimal?[]? ArrayOf(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
            return null;
        // One slot per JSON element, so index i still matches timestamp i; null, empty or
        // non-numeric entries stay null.
        var result = new decimal?[el.GetArrayLength()];
        var i = 0;
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetDecimal(out var d))
                result[i] = d;
            else if (item.ValueKind == JsonValueKind.String
                     && decimal.TryParse(item.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                result[i] = d;
            // Advances for every element, including those left null, to keep alignment.
            i++;
        }

        return result;
    }

    static string? FindSandP(string dataRoot, string ticker)
    {
        // Returns null for any ticker other than the three S&P aliases, or when the SandP folder
        // is missing.
        if (!string.Equals(ticker, Spx, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ticker, "SPX", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ticker, "SP500", StringComparison.OrdinalIgnoreCase))
            return null;

        var dir = Path.Combine(dataRoot, "SandP");
        if (!Directory.Exists(dir))
            return null;
        // Picks the last Correlation_*.csv by file name, compared ignoring case, not by file time.
        return Directory.EnumerateFiles(dir, "Correlation_*.csv")
            .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
