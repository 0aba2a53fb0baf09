/*
 * Rebuilds, for each resolved ticker, a CSV holding value-area levels from five-minute bars and
 * correlation, beta and alpha against ^GSPC from daily bars, then writes one run-log CSV for the
 * whole pass. RunAsync checks the data folder, the ticker list and the FMP key, fetches the
 * benchmark once, and then calls WriteTickerAsync for each ticker. That method fetches bars, hands
 * them to HistoricalMath and formats the results through BuildRows. A dictionary shared across the
 * loop caches daily bars by source and ticker. A failing ticker is logged and counted while the
 * loop moves on to the next one.
 */
using System.Globalization;
using System.Net.Http;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Historical;

/// <summary>
/// Rebuilds per-ticker historical files (value area and benchmark correlation) and writes a run log.
/// </summary>
public static class HistoricalBuildJob
{
    public const string TickerFileName = "horizon_historical.csv";
    public const string RunFileName = "horizon_historical_run.csv";

    /// <summary>
    /// Normalising the symbol makes " aapl" and "AAPL" resolve to the same folder. The week folder
    /// comes from asOf, or from the current time when asOf is omitted.
    /// </summary>
    public static string TickerPath(string dataRoot, string ticker, DateTime? asOf = null)
    {
        var sym = ticker.Trim().ToUpperInvariant();
        var weekFolder = TickerDayFiles.WeekFolderName(asOf ?? DateTime.Now);
        return Path.Combine(dataRoot, sym, "data", weekFolder, TickerFileName);
    }

    public static async Task<HistoricalBuildResult> RunAsync(
        string dataRoot,
        string horizonTicks,
        string fmpKey,
        HttpClient http,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The early returns set only Message (plus whatever is already known), so Wrote and Failed
        // stay at their defaults.
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            return new HistoricalBuildResult
            {
                Message = "No data folder is set. Finish the setup wizard first.",
            };
        }

        Directory.CreateDirectory(dataRoot);
        var tickers = ResolveTickers(dataRoot);
        if (tickers.Count == 0)
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Message = "No tickers found in the data folder (watchlist or flux_watchlists.json).",
            };
        }

        // Both sources are chosen from the same horizonTicks setting under the "VA" and "C" keys,
        // and HorizonPrefs is told whether an FMP key exists.
        var profileSource = HorizonPrefs.Chosen(horizonTicks, "VA", !string.IsNullOrWhiteSpace(fmpKey));
        var cSource = HorizonPrefs.Chosen(horizonTicks, "C", !string.IsNullOrWhiteSpace(fmpKey));
        // This check runs before any network call, so a missing key costs nothing. Sources other
        // than "fmp" pass without a key.
        if (NeedsFmp(profileSource, cSource) && string.IsNullOrWhiteSpace(fmpKey))
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Tickers = tickers.Count,
                Message = "Horizon is set to FMP, but no Financial Modeling Prep key is saved under Data feeds.",
            };
        }

        progress?.Report($"Loading {SpxLabel(cSource)} for C1/C3/C5…");
        // The benchmark starts empty so that a failed fetch leaves Count at 0. WriteTickerAsync
        // treats that as "skip correlation" rather than failing every ticker.
        IReadOnlyList<HistoricalDailyBar> bench = Array.Empty<HistoricalDailyBar>();
        string? benchError = null;
        try
        {
            bench = await HistoricalBars.FetchAsync(http, cSource, "^GSPC", dataRoot, fmpKey, cancellationToken)
                .ConfigureAwait(false);
            // Only for the "flux" source, an empty benchmark result falls back to Yahoo.
            if (bench.Count == 0 && StringComparer.OrdinalIgnoreCase.Equals(cSource, "flux"))
            {
                bench = await HistoricalBars.FetchYahooAsync(http, "^GSPC", cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The error is kept rather than thrown, and the final message mentions it only if the
            // benchmark is still empty.
            benchError = ex.Message;
        }

        var runRows = new List<IReadOnlyList<string>>();
        var wrote = 0;
        var failed = 0;
        // Keys have the form "source:ticker", compared case-insensitively.
        var cache = new Dictionary<string, IReadOnlyList<HistoricalDailyBar>>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < tickers.Count; i++)
        {
            // This check sits outside the try, so a cancellation seen here leaves RunAsync at once
            // and no run log is written.
            cancellationToken.ThrowIfCancellationRequested();
            var ticker = tickers[i];
            progress?.Report($"Building {ticker} ({i + 1}/{tickers.Count})…");
            try
            {
                var path = await WriteTickerAsync(
                        dataRoot,
                        ticker,
                        profileSource,
                        cSource,
                        fmpKey,
                        http,
                        bench,
                        cache,
                        cancellationToken)
                    .ConfigureAwait(false);
                wrote++;
                // Run-log columns follow the header at 143, and the timestamp uses the sortable
                // "s" format.
                runRows.Add(new[] { ticker, "ok", "", profileSource, cSource, path, DateTime.Now.ToString("s") });
            }
            catch (Exception ex)
            {
                failed++;
                runRows.Add(new[]
                {
                    ticker, "fail", ex.Message, profileSource, cSource, "",
                    DateTime.Now.ToString("s"),
                });
            }
        }

        // The run log goes in a day folder under "Historical", separate from the per-ticker week
        // folders.
        var runLog = Path.Combine(dataRoot, "Historical", "data", DateTime.Now.ToString("yyyyMMdd"), RunFileName);
        SimpleCsv.Write(
            runLog,
            new[] { "ticker", "status", "error", "profile_source", "c_source", "path", "written_at" },
            runRows);

        var weekFolder = TickerDayFiles.WeekFolderName(DateTime.Now);
        // The doubled braces emit a literal "{ticker}" placeholder in the message text.
        var msg =
            $"Wrote {wrote} of {tickers.Count} ticker files under data\\{{ticker}}\\data\\{weekFolder}\\."
            + (failed > 0 ? $" {failed} failed." : "")
            + (benchError != null && bench.Count == 0 ? $" C1/C3/C5 skipped: {benchError}" : "")
            + " The ticker board reads VA/VL/WC and C1/C3/C5 from these files.";

        return new HistoricalBuildResult
        {
            Tickers = tickers.Count,
            Wrote = wrote,
            Failed = failed,
            DataRoot = dataRoot,
            RunLogPath = runLog,
            Message = msg,
        };
    }

    /// <summary>
    /// Tickers the current license allows. Null means unlimited; an empty set filters out
    /// every resolved ticker.
    /// </summary>
    public static IReadOnlySet<string>? LicensedTickers { get; set; }

    /// <summary>
    /// Tickers from the boards built from the watchlist and <c>flux_watchlists.json</c>:
    /// trimmed, upper-cased, de-duplicated, limited to <see cref="LicensedTickers"/> and sorted.
    /// </summary>
    public static IReadOnlyList<string> ResolveTickers(string dataRoot)
    {
        // Any of the load failures caught below is treated as having no flux watchlists, so the
        // watchlist file alone can still supply tickers.
        WatchLists? flux;
        try
        {
            flux = WatchLists.Load(dataRoot);
        }
        catch (FileNotFoundException)
        {
            flux = null;
        }
        catch (DirectoryNotFoundException)
        {
            flux = null;
        }
        catch (IOException)
        {
            flux = null;
        }
        catch (UnauthorizedAccessException)
        {
            flux = null;
        }
        catch (System.Text.Json.JsonException)
        {
            flux = null;
        }

        var sources = BoardTickers.Sources(WatchlistFile.Load([dataRoot]), null, flux);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        void Add(string? raw)
        {
            // Entries with a space or a duplicate are dropped. For example, ` "msft"` becomes
            // "MSFT", while `" msft"` becomes " msft" after the quotes are stripped and is
            // rejected for its space.
            var t = (raw ?? "").Trim().Trim('"').ToUpperInvariant();
            if (t.Length == 0 || t.Contains(' ') || !seen.Add(t))
            {
                return;
            }

            list.Add(t);
        }

        var store = BoardTickers.Load(dataRoot);
        foreach (var t in store.Build(sources))
        {
            Add(t);
        }

        // The license filter runs after de-duplication. A null set keeps everything, and an empty
        // set removes every ticker.
        var allowed = LicensedTickers;
        if (allowed is not null)
        {
            list.RemoveAll(t => !allowed.Contains(t));
        }

        // Sorting fixes the processing order, which is also the order of rows in the run log.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public static IReadOnlyList<IReadOnlyList<string>> BuildRows(
        string ticker,
        string profileSource,
        string cSource,
        SessionVolumeProfile? profile,
        int profileBars,
        HistoricalCorrelation? corr)
    {
        // One timestamp is shared by all six rows of the ticker.
        var asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var rows = new List<IReadOnlyList<string>>();

        // The column order must match the header written at 311.
        void Row(string id, string source, string metric, string value, string bars, string note) =>
            rows.Add(new[] { ticker, id, source, metric, value, asOf, bars, note });

        // Six rows are always produced, VA/VL/WC then C1/C3/C5. When data is missing the value is
        // blank and bars is "0", so readers always find every id.
        if (profile is SessionVolumeProfile p)
        {
            // Here "bars" is the session count that WriteTickerAsync passes in, not the number of
            // five-minute bars.
            var n = profileBars.ToString(CultureInfo.InvariantCulture);
            Row("VA", profileSource, "VAH", Inv(p.Vah), n, "Last 7 sessions of 5-min closes, 70% value area");
            Row("VL", profileSource, "VAL", Inv(p.Val), n, "Last 7 sessions of 5-min closes, 70% value area");
            Row("WC", profileSource, "POC", Inv(p.Poc), n, "Last 7 sessions of 5-min closes, 70% value area");
        }
        else
        {
            Row("VA", profileSource, "VAH", "", "0", "Need 7 sessions of 5-min bars (same as 70_percent.csv)");
            Row("VL", profileSource, "VAL", "", "0", "Need 7 sessions of 5-min bars (same as 70_percent.csv)");
            Row("WC", profileSource, "POC", "", "0", "Need 7 sessions of 5-min bars (same as 70_percent.csv)");
        }

        if (corr is HistoricalCorrelation c)
        {
            var n = c.Days.ToString(CultureInfo.InvariantCulture);
            var corrNote = $"Prior calendar year {c.Year} adjClose vs ^GSPC";
            // Correlation and beta use three decimals and alpha uses two, all in invariant culture
            // so the separator is always '.'.
            Row("C1", cSource, "corr_spx", c.Corr.ToString("0.000", CultureInfo.InvariantCulture), n, corrNote);
            Row("C3", cSource, "beta_spx", c.Beta.ToString("0.000", CultureInfo.InvariantCulture), n, corrNote);
            Row("C5", cSource, "alpha_spx_pct", c.AlphaPct.ToString("0.00", CultureInfo.InvariantCulture), n, corrNote);
        }
        else
        {
            Row("C1", cSource, "corr_spx", "", "0", "Need prior calendar year adjClose vs ^GSPC");
            Row("C3", cSource, "beta_spx", "", "0", "Need prior calendar year adjClose vs ^GSPC");
            Row("C5", cSource, "alpha_spx_pct", "", "0", "Need prior calendar year adjClose vs ^GSPC");
        }

        return rows;
    }

    private static async Task<string> WriteTickerAsync(
        string dataRoot,
        string ticker,
        string profileSource,
        string cSource,
        string fmpKey,
        HttpClient http,
        IReadOnlyList<HistoricalDailyBar> bench,
        Dictionary<string, IReadOnlyList<HistoricalDailyBar>> cache,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<OhlcBar> fiveMin = Array.Empty<OhlcBar>();
        try
        {
            // A failed five-minute fetch is swallowed: ValueArea then receives an empty list
            // instead of the whole ticker failing.
            fiveMin = await HistoricalBars.FetchFiveMinuteAsync(http, profileSource, ticker, dataRoot, fmpKey, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            fiveMin = Array.Empty<OhlcBar>();
        }

        // Daily bars are not guarded. BarsAsync throws when they are empty, which marks the ticker
        // "fail" in RunAsync even when correlation would be skipped anyway.
        var daily = await BarsAsync(http, cSource, ticker, dataRoot, fmpKey, cache, cancellationToken).ConfigureAwait(false);
        // The sessions result feeds only the bars count. ValueArea receives the full five-minute
        // list.
        var sessions = HistoricalMath.LastTradingSessions(fiveMin, 7);
        var profile = HistoricalMath.ValueArea(fiveMin);
        // Without a benchmark, corr is null and BuildRows writes blank C rows.
        var corr = bench.Count == 0 ? null : HistoricalMath.VsBenchmark(daily, bench);

        // No asOf is given, so the file lands in the current week's folder.
        var path = TickerPath(dataRoot, ticker);
        var rows = BuildRows(ticker, profileSource, cSource, profile, sessions.Count, corr);

        SimpleCsv.Write(path, new[] { "ticker", "id", "source", "metric", "value", "as_of", "bars", "note" }, rows);
        return path;
    }

    private static async Task<IReadOnlyList<HistoricalDailyBar>> BarsAsync(
        HttpClient http,
        string source,
        string ticker,
        string dataRoot,
        string fmpKey,
        Dictionary<string, IReadOnlyList<HistoricalDailyBar>> cache,
        CancellationToken cancellationToken)
    {
        // The cache lives only for one RunAsync call. Empty results throw before they can be
        // stored, so they are fetched again each time they are asked for.
        var key = source + ":" + ticker;
        if (cache.TryGetValue(key, out var hit))
        {
            return hit;
        }

        var data = await HistoricalBars.FetchAsync(http, source, ticker, dataRoot, fmpKey, cancellationToken)
            .ConfigureAwait(false);
        if (data.Count == 0)
        {
            throw new InvalidOperationException($"No daily bars from {source} for {ticker}.");
        }

        cache[key] = data;
        return data;
    }

    private static bool NeedsFmp(string profileSource, string cSource) =>
        StringComparer.OrdinalIgnoreCase.Equals(profileSource, "fmp")
        || StringComparer.OrdinalIgnoreCase.Equals(cSource, "fmp");

    /// <summary>
    /// A null source yields null through the ?. operator and falls to the default label.
    /// </summary>
    private static string SpxLabel(string source) => source?.ToLowerInvariant() switch
    {
        "yahoo" => "Yahoo ^GSPC",
        "fmp" => "FMP ^GSPC",
        _ => "local / Yahoo ^GSPC",
    };

    /// <summary>
    /// Formats with two decimals in invariant culture, for example 123.456m becomes "123.46".
    /// </summary>
    private static string Inv(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
