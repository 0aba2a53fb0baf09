/*
 * Builds one daily metrics CSV per data-folder ticker and a dated run log. RunAsync validates the
 * folder, resolves the tickers and the bar source, then walks the tickers in order. For each
 * ticker it fetches daily bars, works out new-listing data (fetching SPY at most once per run),
 * writes the file through BuildRows and adds an ok or fail row to the log. A failing ticker is
 * logged and the loop goes on. Cancellation ends the whole run before the log is written.
 */
using System.Globalization;
using System.Net.Http;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Historical;

/// <summary>
/// Builds the Daily packet: one <c>horizon_daily.csv</c> per board ticker (previous and last close,
/// SMA20/200, RSI, breach frequencies and the new-listing rows) and the run log the Daily chip checks.
/// </summary>
public static class DailyBuildJob
{
    public const string TickerFileName = "horizon_daily.csv";

    /// <summary>The file the board reads first and <see cref="PrepareSchedule.DailyFilesOutdated"/> samples.</summary>
    public static string TickerPath(string dataRoot, string ticker) =>
        Path.Combine(dataRoot, ticker.Trim().ToUpperInvariant(), TickerFileName);

    public static async Task<HistoricalBuildResult> RunAsync(
        string dataRoot,
        string horizonTicks,
        string fmpKey,
        HttpClient http,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A blank root stops the run before any folder is created or any ticker is read.
        if (string.IsNullOrWhiteSpace(dataRoot))
            return new HistoricalBuildResult { Message = "No data folder is set. Finish the setup wizard first." };

        Directory.CreateDirectory(dataRoot);
        // Ticker resolution is shared with the history build, so both jobs cover the same list.
        var tickers = HistoricalBuildJob.ResolveTickers(dataRoot);
        if (tickers.Count == 0)
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Message = "No tickers found in the data folder (watchlist or flux_watchlists.json).",
            };
        }

        // Daily bars come from the same pick the history build uses for its daily series.
        var source = HorizonPrefs.Chosen(horizonTicks, "C", !string.IsNullOrWhiteSpace(fmpKey));
        // The source can still come back as fmp without a key, so this stops the run before the
        // first fetch rather than failing every ticker.
        if (StringComparer.OrdinalIgnoreCase.Equals(source, "fmp") && string.IsNullOrWhiteSpace(fmpKey))
        {
            return new HistoricalBuildResult
            {
                DataRoot = dataRoot,
                Tickers = tickers.Count,
                Message = "Horizon is set to FMP, but no Financial Modeling Prep key is saved under Data feeds.",
            };
        }

        // Each ticker adds exactly one row, in the column order of the run-log header written
        // below.
        var runRows = new List<IReadOnlyList<string>>();
        var wrote = 0;
        var failed = 0;
        // Cached across the loop so later new listings reuse the same series.
        IReadOnlyList<HistoricalDailyBar>? spy = null;
        for (var i = 0; i < tickers.Count; i++)
        {
            // Checked before each ticker; the catch below lets cancellation escape, so a cancelled
            // run writes no run log.
            cancellationToken.ThrowIfCancellationRequested();
            var ticker = tickers[i];
            progress?.Report($"Building {ticker} ({i + 1}/{tickers.Count})…");
            try
            {
                // An empty series is treated as a failure, which also keeps BuildRows from
                // indexing an empty list.
                var daily = await HistoricalBars.FetchAsync(http, source, ticker, dataRoot, fmpKey, cancellationToken)
                    .ConfigureAwait(false);
                if (daily.Count == 0)
                    throw new InvalidOperationException($"No daily bars from {source} for {ticker}.");

                // SPY is fetched once, and only when a ticker turns out to be a new listing.
                var listing = NewListing.Compute(daily);
                // The first Compute only decides whether the ticker is a new listing. It is
                // recomputed with SPY only then. If the SPY fetch throws, `spy` stays null, this
                // ticker fails, and the next new listing tries the fetch again.
                if (listing is not null)
                {
                    spy ??= await HistoricalBars.FetchAsync(http, source, "SPY", dataRoot, fmpKey, cancellationToken)
                        .ConfigureAwait(false);
                    listing = NewListing.Compute(daily, spy);
                }

                var path = TickerPath(dataRoot, ticker);
                SimpleCsv.Write(path, new[] { "ticker", "id", "source", "metric", "value", "as_of", "bars", "note" },
                    BuildRows(ticker, source, daily, listing));
                wrote++;
                // written_at is local time in sortable form, for example 2024-03-05T16:20:00.
                runRows.Add(new[] { ticker, "ok", "", source, path, DateTime.Now.ToString("s") });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                runRows.Add(new[] { ticker, "fail", ex.Message, source, "", DateTime.Now.ToString("s") });
            }
        }

        // The folder date comes from the local clock when the loop ends, so a run that crosses
        // midnight is logged under the later day.
        var runLog = Path.Combine(dataRoot, "Historical", "data", DateTime.Now.ToString("yyyyMMdd"),
            PrepareSchedule.RunFileName(PrepareKind.Daily));
        SimpleCsv.Write(runLog, new[] { "ticker", "status", "error", "source", "path", "written_at" }, runRows);

        // `{{ticker}}` prints the literal text {ticker}, and the failed count is added only when
        // it is non-zero.
        return new HistoricalBuildResult
        {
            Tickers = tickers.Count,
            Wrote = wrote,
            Failed = failed,
            DataRoot = dataRoot,
            RunLogPath = runLog,
            Message = $"Wrote {wrote} of {tickers.Count} daily files under data\\{{ticker}}\\{TickerFileName}."
                + (failed > 0 ? $" {failed} failed." : ""),
        };
    }

    /// <summary>
    /// The rows the ticker snapshot reads from horizon_daily.csv: PREV, PX, PXD, SM20, SM200, RS,
    /// RSP, BR1, BR2 and BRF, followed by the new-listing rows when the ticker is one.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> BuildRows(
        string ticker,
        string source,
        IReadOnlyList<HistoricalDailyBar> daily,
        NewListingInfo? listing)
    {
        // One timestamp is shared by every row, including the new-listing rows, so the whole file
        // carries a single as_of.
        var asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var rows = new List<IReadOnlyList<string>>();
        void Row(string id, string metric, string value, int bars, string note) =>
            rows.Add(new[] { ticker, id, source, metric, value, asOf, bars.ToString(CultureInfo.InvariantCulture), note });

        // Precondition: daily holds at least one bar, because the PXD row reads daily[^1].
        var n = daily.Count;
        var rsi = DailyMath.WilderRsi(daily);
        var (range, body, fib) = DailyMath.BreachFrequencies(daily);
        Row("PREV", "prev_close", Inv(DailyMath.PrevClose(daily)), n, "Close of the prior daily bar");
        Row("PX", "close", Inv(DailyMath.LastClose(daily)), n, "Close of the latest daily bar");
        Row("PXD", "close_date", daily[^1].Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), n,
            "Date of the latest daily bar");
        // The bars column is clipped to the period. With 150 bars, SM20 reports 20 and SM200
        // reports 150.
        Row("SM20", "sma20", Inv(DailyMath.Sma(daily, 20)), Math.Min(n, 20), "Simple moving average of 20 closes");
        Row("SM200", "sma200", Inv(DailyMath.Sma(daily, 200)), Math.Min(n, 200), "Simple moving average of 200 closes");
        Row("RS", "rsi14", Inv(rsi[^1].Rsi), n, "Wilder RSI 14 on daily closes");
        // With a single bar, RSP is written with an empty value.
        Row("RSP", "rsi14_prev", Inv(n > 1 ? rsi[^2].Rsi : null), n, "Wilder RSI 14 one bar earlier");
        // The three breach rows report min(60, n) as their bar count; 45 bars gives 45.
        var lookback = Math.Min(60, n);
        Row("BR1", "freq_s1", Fraction(range), lookback, "Share of days whose body beat the prior day's range");
        Row("BR2", "freq_s2", Fraction(body), lookback, "Share of days whose body beat the prior day's body");
        Row("BRF", "fib_freq", Fraction(fib), lookback, "Share of days whose range reached 161.8% of the prior day's");
        if (listing is not null)
            rows.AddRange(NewListing.Rows(ticker, source, asOf, listing));
        return rows;
    }

    /// <summary>
    /// Two decimals in invariant culture, so 123.456 becomes "123.46" on any locale. Null becomes
    /// an empty cell.
    /// </summary>
    private static string Inv(decimal? value) => value?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Three decimals for shares, so 5/12 becomes "0.417". Null becomes an empty cell.
    /// </summary>
    private static string Fraction(decimal? value) => value?.ToString("0.000", CultureInfo.InvariantCulture) ?? "";
}
