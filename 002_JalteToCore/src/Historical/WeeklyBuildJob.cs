/*
 * Builds one weekly CSV per ticker found in the data folder, plus a run log for each day. RunAsync
 * checks the folder, the ticker list and the chosen horizon source, then calls WriteTickerAsync
 * for each ticker. A failure is counted and logged as a row, and the loop moves on to the next
 * ticker. WriteTickerAsync fetches daily bars, which are cached by source and ticker for the run.
 * It converts them with WeeklyBars into weekly bars and engulf flags, and adds fundamental rows
 * from FMP filings or SEC facts. BuildRows and MapFmpFundamentals both produce rows in the same
 * eight-column layout: ticker, id, source, metric, value, as_of, bars, note.
 */
using System.Globalization;
using System.Text.Json;
using JalteTo.Core.Files;

namespace JalteTo.Core.Historical;

/// <summary>
/// Holds no static state: the bar cache and any EdgarClient are created inside each RunAsync call
/// and passed down.
/// </summary>
public static class WeeklyBuildJob
{
    public const string TickerFileName = "horizon_weekly.csv";
    public const string RunFileName = "horizon_weekly_run.csv";

    /// <summary>
    /// The ticker is trimmed and uppercased, so " aapl " and "AAPL" resolve to the same
    /// &lt;dataRoot&gt;/AAPL/horizon_weekly.csv.
    /// </summary>
    public static string TickerPath(string dataRoot, string ticker) =>
        Path.Combine(dataRoot, ticker.Trim().ToUpperInvariant(), TickerFileName);

    public static async Task<HistoricalBuildResult> RunAsync(
        string dataRoot,
        string horizonTicks,
        string fmpKey,
        HttpClient http,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        WeeklyBuildOptions? options = null)
    {
        // Returns before creating anything on disk, so a blank root never makes a folder in the
        // working directory.
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            return new HistoricalBuildResult { Message = "No data folder is set. Finish the setup wizard first." };
        }

        Directory.CreateDirectory(dataRoot);
        var tickers = HistoricalBuildJob.ResolveTickers(dataRoot);
        if (tickers.Count == 0)
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Message = "No tickers found in the data folder (watchlist or flux_watchlists.json)."
            };
        }

        // Resolves the source for the "R1" horizon id from the saved preference; the third
        // argument reports whether an FMP key is present.
        var source = Settings.HorizonPrefs.Chosen(horizonTicks, "R1", !string.IsNullOrWhiteSpace(fmpKey));
        // Stops before any ticker work because the FMP source cannot fetch without a key.
        if (string.Equals(source, "fmp", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(fmpKey))
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Tickers = tickers.Count,
                Message = "Horizon weekly is set to FMP, but no Financial Modeling Prep key is saved under Data feeds."
            };
        }
        if (string.Equals(source, "edgar", StringComparison.OrdinalIgnoreCase))
        {
            // RequireUserAgent throwing InvalidOperationException is turned into a single clear
            // message here, instead of one failure row per ticker.
            try
            {
                EdgarClient.RequireUserAgent(options?.AccountEmail);
            }
            catch (InvalidOperationException)
            {
                return new HistoricalBuildResult
                {
                    DataRoot = dataRoot,
                    Tickers = tickers.Count,
                    Message = "Horizon weekly is set to Edgar, but the account email is missing. SEC requires a User-Agent contact email."
                };
            }
        }

        var runRows = new List<IReadOnlyList<string>>();
        var wrote = 0;
        var failed = 0;
        // Keys look like "yahoo:AAPL" and compare case-insensitively, so a ticker listed twice
        // reuses the first fetch within this run.
        var cache = new Dictionary<string, IReadOnlyList<HistoricalDailyBar>>(StringComparer.OrdinalIgnoreCase);
        EdgarClient? edgar = null;
        if (string.Equals(source, "edgar", StringComparison.OrdinalIgnoreCase))
        {
            // One Edgar client serves the whole run, and its ticker map is loaded once before the
            // per-ticker loop.
            edgar = new EdgarClient(http, dataRoot, EdgarClient.RequireUserAgent(options?.AccountEmail));
            await edgar.EnsureTickerMapAsync(cancellationToken).ConfigureAwait(false);
        }

        for (var i = 0; i < tickers.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var ticker = tickers[i];
            progress?.Report($"Building weekly {ticker} ({i + 1}/{tickers.Count})…");
            // Any exception from one ticker becomes a "fail" row carrying its message, so a single
            // bad ticker does not stop the others.
            try
            {
                var path = await WriteTickerAsync(
                        dataRoot,
                        ticker,
                        source,
                        fmpKey,
                        http,
                        cache,
                        edgar,
                        options,
                        cancellationToken)
                    .ConfigureAwait(false);
                wrote++;
                // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss.
                runRows.Add(new[] { ticker, "ok", "", source, path, DateTime.Now.ToString("s") });
            }
            catch (Exception ex)
            {
                failed++;
                runRows.Add(new[] { ticker, "fail", ex.Message, source, "", DateTime.Now.ToString("s") });
            }
        }

        // The folder name uses the local date, so two runs on the same day target the same run-log
        // path.
        var day = DateTime.Now.ToString("yyyyMMdd");
        var runDir = Path.Combine(dataRoot, "Historical", "data", day);
        var runLogPath = Path.Combine(runDir, RunFileName);
        SimpleCsv.Write(
            runLogPath,
            new[] { "ticker", "status", "error", "source", "path", "written_at" },
            runRows);

        // Example: 10 tickers with 2 failures gives "Wrote 8 of 10 weekly files to <root>. 2
        // failed." followed by the ticker-board note.
        var message = $"Wrote {wrote} of {tickers.Count} weekly files to {dataRoot}."
                      + (failed == 0 ? "" : $" {failed} failed.")
                      + " The ticker board does not read these files yet.";
        return new HistoricalBuildResult
        {
            Tickers = tickers.Count,
            Wrote = wrote,
            Failed = failed,
            DataRoot = dataRoot,
            RunLogPath = runLogPath,
            Message = message
        };
    }

    /// <summary>
    /// Only the W and WE rows get the weekly bar count in the bars column. The extra rows are
    /// appended exactly as the caller built them, so their as_of and bars come from the caller.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> BuildRows(
        string ticker,
        string source,
        IReadOnlyList<HistoricalDailyBar> weekly,
        bool bullish,
        bool bearish,
        IReadOnlyList<IReadOnlyList<string>> extra)
    {
        var asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var bars = weekly.Count.ToString(CultureInfo.InvariantCulture);
        var rows = new List<IReadOnlyList<string>>();

        void Row(string id, string metric, string value, string note) =>
            rows.Add(new[] { ticker, id, source, metric, value, asOf, bars, note });

        // With no weekly bars, the W rows are left out, but both WE flag rows are still written.
        if (weekly.Count > 0)
        {
            // Only the final element of the weekly list is reported, as one row per OHLCV field.
            var last = weekly[^1];
            Row("W", "week_end", last.Date.ToString("yyyy-MM-dd"), "Week ending Friday");
            Row("W", "open", Inv(last.Open), "Weekly OHLC resample W-FRI");
            Row("W", "high", Inv(last.High), "Weekly OHLC resample W-FRI");
            Row("W", "low", Inv(last.Low), "Weekly OHLC resample W-FRI");
            Row("W", "close", Inv(last.Close), "Weekly OHLC resample W-FRI");
            // Volume is written with no decimals; prices use Inv for two decimals.
            Row("W", "volume", last.Volume.ToString("0", CultureInfo.InvariantCulture), "Weekly volume sum");
        }

        Row("WE", "bullish", bullish ? "1" : "0", "Last 5 weekly candles; body + volume engulf");
        Row("WE", "bearish", bearish ? "1" : "0", "Last 5 weekly candles; body + volume engulf");
        rows.AddRange(extra);
        return rows;
    }

    static async Task<string> WriteTickerAsync(
        string dataRoot,
        string ticker,
        string source,
        string fmpKey,
        HttpClient http,
        Dictionary<string, IReadOnlyList<HistoricalDailyBar>> cache,
        EdgarClient? edgar,
        WeeklyBuildOptions? options,
        CancellationToken cancellationToken)
    {
        // Edgar provides no price bars, so the Edgar source takes its bars from Yahoo, while the
        // rows still say "edgar".
        var barSource = string.Equals(source, "edgar", StringComparison.OrdinalIgnoreCase)
            ? "yahoo"
            : source;
        var cacheKey = barSource + ":" + ticker;
        if (!cache.TryGetValue(cacheKey, out var daily))
        {
            daily = await HistoricalBars.FetchAsync(http, barSource, ticker, dataRoot, fmpKey, cancellationToken)
                .ConfigureAwait(false);
            // An empty Yahoo result is retried once through FMP when a key exists; the FMP result
            // is then stored under the yahoo cache key.
            if (daily.Count == 0 &&
                string.Equals(barSource, "yahoo", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(fmpKey))
            {
                daily = await HistoricalBars.FetchAsync(http, "fmp", ticker, dataRoot, fmpKey, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Empty results are cached too, so a repeated ticker fails again without another
            // request.
            cache[cacheKey] = daily;
        }

        // Throwing here means no file is written, and RunAsync records the ticker as failed.
        if (daily.Count == 0)
        {
            throw new InvalidOperationException("No daily bars from " + barSource + " for " + ticker + ".");
        }

        var weekly = WeeklyBars.ToWeekFriday(daily);
        var (bull, bear) = WeeklyBars.Engulf(weekly);
        var extra = new List<IReadOnlyList<string>>();

        // Fundamentals come from FMP only when the source is FMP and a key exists. Otherwise they
        // come from SEC when an Edgar client exists, and any other source gets only the W and WE
        // rows.
        if (string.Equals(source, "fmp", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(fmpKey))
        {
            var facts = await FmpFilings.LoadAsync(http, ticker, fmpKey, cancellationToken).ConfigureAwait(false);
            facts = await OverlayEdgarRetainedAsync(
                    facts,
                    ticker,
                    dataRoot,
                    http,
                    edgar,
                    options,
                    cancellationToken)
                .ConfigureAwait(false);
            var metrics = WeeklyAnalysis.Compute(facts);
            extra.AddRange(WeeklyAnalysis.ToHorizonRows(ticker, source, metrics));
        }
        else if (edgar != null)
        {
            extra.AddRange(await EdgarRowsAsync(edgar, http, ticker, daily, fmpKey, options, cancellationToken)
                .ConfigureAwait(false));
        }

        // The file is written only after every fetch for the ticker has finished.
        var path = TickerPath(dataRoot, ticker);
        var rows = BuildRows(ticker, source, weekly, bull, bear, extra);
        SimpleCsv.Write(
            path,
            new[] { "ticker", "id", "source", "metric", "value", "as_of", "bars", "note" },
            rows);
        return path;
    }

    /// <summary>Fill retained earnings from SEC facts when the FMP filings leave it blank.</summary>
    static async Task<FilingFacts> OverlayEdgarRetainedAsync(
        FilingFacts facts,
        string ticker,
        string dataRoot,
        HttpClient http,
        EdgarClient? edgar,
        WeeklyBuildOptions? options,
        CancellationToken cancellationToken)
    {
        // FMP facts that already have retained earnings are returned as they are, with no SEC
        // request.
        if (!FmpFilings.MissingRetained(facts.RetainedEarnings))
        {
            return facts;
        }

        // Every error in the SEC lookup is swallowed, so the FMP facts are returned without the
        // SEC value.
        try
        {
            var ua = EdgarClient.RequireUserAgent(options?.AccountEmail);
            // When the run source is not Edgar, a client is created here just for this overlay.
            edgar ??= new EdgarClient(http, dataRoot, ua);
            var json = await edgar.FetchFactsAsync(ticker, cancellationToken).ConfigureAwait(false);
            var overlay = EdgarFacts.ToFilingFacts(json);
            if (!FmpFilings.MissingRetained(overlay.RetainedEarnings))
            {
                // The SEC value replaces the gap only when it is not itself missing by the same
                // test.
                facts.RetainedEarnings = overlay.RetainedEarnings;
            }
        }
        catch (Exception)
        {
        }

        return facts;
    }

    static async Task<IReadOnlyList<IReadOnlyList<string>>> EdgarRowsAsync(
        EdgarClient edgar,
        HttpClient http,
        string ticker,
        IReadOnlyList<HistoricalDailyBar> daily,
        string fmpKey,
        WeeklyBuildOptions? options,
        CancellationToken cancellationToken)
    {
        // A ticker with no CIK yields no metric rows but still succeeds with its price rows.
        var cik = await edgar.TryCikAsync(ticker, cancellationToken).ConfigureAwait(false);
        if (cik is null)
        {
            return Array.Empty<IReadOnlyList<string>>();
        }

        string json;
        try
        {
            json = await edgar.FetchFactsAsync(ticker, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return Array.Empty<IReadOnlyList<string>>();
        }

        var sic = await edgar.FetchSicAsync(cik, cancellationToken).ConfigureAwait(false);
        var facts = EdgarFacts.ToFilingFacts(json, sic);
        // Price preference runs live quote, then the last daily close, then null when there are no
        // bars.
        var quote = await TryLastPriceAsync(http, ticker, fmpKey, options, cancellationToken).ConfigureAwait(false)
                    ?? (daily.Count > 0 ? (double)daily[^1].Close : (double?)null);
        // Passes the mean volume of the last 20 daily bars to WithMarket with the price.
        var avgVol = MeanVolume(daily, 20);
        facts = EdgarFacts.WithMarket(facts, quote, avgVol);

        // Facts with no total assets, or total assets of zero, produce no metric rows.
        if (facts.TotalAssets is null or 0)
        {
            return Array.Empty<IReadOnlyList<string>>();
        }

        var metrics = WeeklyAnalysis.Compute(facts);
        return WeeklyAnalysis.ToHorizonRows(ticker, "edgar", metrics);
    }

    static async Task<double?> TryLastPriceAsync(
        HttpClient http,
        string ticker,
        string fmpKey,
        WeeklyBuildOptions? options,
        CancellationToken cancellationToken)
    {
        // Without a configured quote feed this returns null, and the caller falls back to the last
        // close.
        if (options is null || string.IsNullOrWhiteSpace(options.QuoteFeed))
        {
            return null;
        }

        try
        {
            IReadOnlyDictionary<string, Market.LiveQuote>? quotes = null;
            // Feed names are matched case-sensitively. An unknown feed, or "fmp" without a key,
            // leaves quotes null and the result becomes null.
            if (options.QuoteFeed == "alpaca")
            {
                quotes = await new Market.AlpacaQuoteClient(http)
                    .FetchAsync(options.AlpacaApiKey, options.AlpacaSecretKey, new[] { ticker }, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (options.QuoteFeed == "tiingo")
            {
                quotes = await new Market.TiingoQuoteClient(http)
                    .FetchAsync(options.TiingoToken, new[] { ticker }, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (options.QuoteFeed == "tradier")
            {
                quotes = await new Market.TradierQuoteClient(http)
                    .FetchAsync(options.TradierToken, new[] { ticker }, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (options.QuoteFeed == "fmp" && !string.IsNullOrWhiteSpace(fmpKey))
            {
                quotes = await new Market.FmpMarketQuoteClient(http)
                    .FetchTickersAsync(fmpKey, new[] { ticker }, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The lookup uses the ticker exactly as passed; a missing entry returns null.
            return quotes is not null && quotes.TryGetValue(ticker, out var q) ? (double)q.Price : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static double? MeanVolume(IReadOnlyList<HistoricalDailyBar> daily, int take)
    {
        if (daily.Count == 0)
        {
            return null;
        }

        // Example: with 30 bars and take 20, the first 10 are skipped and the last 20 averaged;
        // with 5 bars all 5 are averaged.
        IEnumerable<HistoricalDailyBar> slice = daily.Count > take
            ? daily.Skip(daily.Count - take)
            : daily;
        return slice.Average(b => (double)b.Volume);
    }

    /// <summary>Map FMP JSON fields into horizon metric rows.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> MapFmpFundamentals(
        string ticker,
        params JsonElement?[] docs)
    {
        // All documents are merged into one field map before any metric is picked.
        var asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var fields = Flatten(docs);
        var rows = new List<IReadOnlyList<string>>();

        // Adds a row from the first listed field name found; if none is present, the metric is
        // left out. The bars column is always empty here.
        void TryAdd(string id, string metric, string note, params string[] names)
        {
            var value = Pick(fields, names);
            if (value is null)
            {
                return;
            }

            rows.Add(new[] { ticker, id, "fmp", metric, value, asOf, "", note });
        }

        // Each metric lists alternative field names, tried in order, so the first one present in
        // the merged map supplies the value.
        TryAdd("R3", "debt_to_equity", "FMP ratios TTM", "debtToEquityRatioTTM", "debtEquityRatioTTM", "debtToEquityRatio", "debtEquityRatio");
        TryAdd("R6", "roa", "FMP ratios / key-metrics TTM", "returnOnAssetsTTM", "returnOnAssets", "operatingReturnOnAssetsTTM");
        TryAdd("R7", "ebit_margin", "FMP ratios TTM", "ebitMarginTTM", "operatingProfitMarginTTM");
        TryAdd("S2", "roe", "FMP ratios TTM", "returnOnEquityTTM", "returnOnEquity");
        TryAdd("S5", "net_margin", "FMP ratios TTM", "netProfitMarginTTM", "netProfitMargin");
        // Both spellings of the R&D field name are checked, in the order listed.
        TryAdd("S8", "rd_to_sales", "FMP key-metrics TTM", "researchAndDevelopementToRevenueTTM", "researchAndDevelopmentToRevenueTTM");
        TryAdd("S9", "capex_to_sales", "FMP key-metrics TTM", "capexToRevenueTTM");
        TryAdd("S13", "fcf_yield", "FMP key-metrics TTM", "freeCashFlowYieldTTM");
        TryAdd("M2", "market_cap", "FMP quote / profile", "marketCap");
        TryAdd("M3", "avg_volume", "FMP quote-v3 / profile", "avgVolume", "averageVolume");
        TryAdd("M6", "beta", "FMP profile", "beta");
        return rows;
    }

    /// <summary>
    /// Null and non-object documents are skipped. Names match case-insensitively, and a later
    /// document overwrites an earlier one for the same field. Only numbers and numeric strings are
    /// kept, while booleans, nulls, arrays and nested objects are dropped.
    /// </summary>
    static Dictionary<string, decimal> Flatten(IEnumerable<JsonElement?> docs)
    {
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var doc in docs)
        {
            if (doc is not { ValueKind: JsonValueKind.Object } root)
            {
                continue;
            }

            foreach (var prop in root.EnumerateObject())
            {
                // A number too large for decimal fails TryGetDecimal and, being no string, is
                // dropped.
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var d))
                {
                    map[prop.Name] = d;
                }
                else if (prop.Value.ValueKind == JsonValueKind.String &&
                         decimal.TryParse(prop.Value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
                {
                    map[prop.Name] = p;
                }
            }
        }

        return map;
    }

    static string? Pick(IReadOnlyDictionary<string, decimal> fields, params string[] names)
    {
        foreach (var name in names)
        {
            if (fields.TryGetValue(name, out var value))
            {
                // "0.###" keeps at most three decimals and drops trailing zeros: 0.123456 becomes
                // "0.123" and 12.50 becomes "12.5".
                return value.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    /// <summary>
    /// Formats with two decimals in the invariant culture, so 123.456 becomes "123.46" regardless
    /// of the machine locale.
    /// </summary>
    static string Inv(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
