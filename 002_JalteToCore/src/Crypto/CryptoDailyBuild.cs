using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Crypto;

/// <summary>
/// Once a day — five minutes after the crypto day starts — pulls one daily and
/// one hourly candle series from Coinbase per coin and turns them into the
/// coin's level file (<see cref="CryptoLevels"/>): value-area lines and the
/// repeating move/flip/wide-range shares. Crypto gets its own build labelled
/// "Build Crypto Files". Writing the <c>daily.csv</c> history is this class's
/// job too.
/// </summary>
public static class CryptoDailyBuild
{
    public const string Label = "Build Crypto Files";

    /// <summary>Wait this long past the day's start before pulling, so the just-closed candle is final.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMinutes(5);

    /// <summary>The moment the most recent build is due.</summary>
    public static DateTimeOffset DueSince(CryptoSettings settings, DateTimeOffset now)
    {
        DateTimeOffset todays = settings.DayStartAt(now) + Delay;
        // Before today's due time has passed, the most recent due moment is yesterday's start plus
        // the delay, so a check shortly after the day starts still points at yesterday's build.
        return now >= todays ? todays : settings.DayStartAt(now - TimeSpan.FromDays(1)) + Delay;
    }

    /// <summary>Runs or not: when the last build predates <see cref="DueSince"/>, or any active coin has never been built.</summary>
    public static CryptoBuildDue Check(string dataRoot, CryptoSettings settings, DateTimeOffset now)
    {
        IReadOnlyList<string> coins = settings.ActiveCoins();
        DateTimeOffset since = DueSince(settings, now);
        // With no coins or no data root the build is never due, and the result reports Ok so the
        // status line stays quiet.
        if (coins.Count == 0 || string.IsNullOrWhiteSpace(dataRoot)) return new CryptoBuildDue(false, since, null, 0, null, true);
        CryptoBuildLog log = CryptoBuildLog.Load(dataRoot);
        // A coin added to the settings since the last run forces a build even when the last run is
        // recent enough.
        int missing = coins.Count(c => !log.Coins.Contains(c, StringComparer.OrdinalIgnoreCase));
        return new CryptoBuildDue(log.LastRun is null || log.LastRun.Value < since || missing > 0,
            since, log.LastRun, missing, log.Message, log.Ok);
    }

    /// <summary>The per-coin daily history.</summary>
    public static string DailyPath(string dataRoot, string product)
        => Path.Combine(CryptoAsset.Folder(dataRoot, product), "daily.csv");

    public static IReadOnlyList<OhlcBar> LoadDaily(string dataRoot, string product)
    {
        try
        {
            string path = DailyPath(dataRoot, product);
            // A missing, unreadable or malformed history all come back as an empty list, so the
            // caller refetches a full window instead of failing.
            return File.Exists(path) ? SessionBars.FromRows(SimpleCsv.ReadRows(path)) : Array.Empty<OhlcBar>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return Array.Empty<OhlcBar>();
        }
    }

    /// <summary>Rewrites <c>daily.csv</c> in the app's universal columns (missing ones blank).</summary>
    public static void SaveDaily(string dataRoot, string product, IReadOnlyList<OhlcBar> bars)
    {
        // Rows are written oldest first, and the VWAP column is always blank because daily candles
        // carry none here.
        IEnumerable<IReadOnlyList<string>> rows = bars.OrderBy(b => b.Time).Select(b => (IReadOnlyList<string>)new[]
        {
            b.Time.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture),
            Number(b.Open), Number(b.High), Number(b.Low), Number(b.Close), Number(b.Volume), ""
        });
        SimpleCsv.Write(DailyPath(dataRoot, product),
            new[] { "Date", "Open", "High", "Low", "Close", "Volume", "VWAP" }, rows);
    }

    /// <summary>
    /// The repeating move / flip / wide-range shares the level file stores as
    /// FreqS1 / FreqS2 / FibFreq: of the most recent sessions (capped at 60), the
    /// fraction whose body exceeded the previous session's range / whose body
    /// exceeded the previous session's body / whose range exceeded 1.618× the
    /// previous session's range. Null when there isn't enough history (fewer
    /// than 10 sessions).
    /// </summary>
    public static (decimal? Move, decimal? Flip, decimal? Wide) Breach(IReadOnlyList<OhlcBar> daily)
    {
        if (daily.Count < 10) return (null, null, null);
        // With 200 sessions only the last 60 are examined; with 25 all 25 are.
        int lookback = Math.Min(60, daily.Count);
        // The divisor is the whole lookback, yet only lookback minus one pairs are compared, so a
        // share can never reach 1. For example, 30 moves over 60 sessions gives 0.5.
        decimal share(int count) => Math.Round(count / (decimal)lookback, 3);
        int start = daily.Count - lookback;
        int moves = 0, flips = 0, wides = 0;
        // The loop starts one past the window's start because every session is compared with the
        // one before it.
        for (int i = start + 1; i < daily.Count; i++)
        {
            decimal body = Math.Abs(daily[i].Close - daily[i].Open);
            decimal range = daily[i].High - daily[i].Low;
            decimal prevBody = Math.Abs(daily[i - 1].Close - daily[i - 1].Open);
            decimal prevRange = daily[i - 1].High - daily[i - 1].Low;
            if (body > prevRange) moves++;
            if (body > prevBody) flips++;
            if (range > prevRange * 1.618m) wides++;
        }
        return (share(moves), share(flips), share(wides));
    }

    /// <summary>
    /// Builds a coin's level file from its daily history plus the hourly candles
    /// of the last five days: value-area lines from that hourly window (the
    /// volume-at-price bucketing wants bar-sized pieces), breach shares from the
    /// daily account.
    /// </summary>
    public static CryptoLevels Levels(IReadOnlyList<OhlcBar> daily, IReadOnlyList<OhlcBar> hourly, DateTimeOffset now)
    {
        (decimal? freqS1, decimal? freqS2, decimal? fibFreq) = Breach(daily.OrderBy(b => b.Time).ToList());
        // Only the last five days of hourly bars feed the profile, although the caller fetches
        // seven. 0.7 is the share of volume the value area covers, and an empty window yields no
        // profile, so the three lines stay null.
        SessionVolumeProfile? profile = SessionBars.VolumeProfile(
            hourly.Where(b => b.Time >= now - TimeSpan.FromDays(5)).OrderBy(b => b.Time).ToList(), 0.7m);
        return new CryptoLevels
        {
            Vah = profile?.Vah, Val = profile?.Val, Poc = profile?.Poc,
            FreqS1 = freqS1, FreqS2 = freqS2, FibFreq = fibFreq, BuiltAt = now
        };
    }

    /// <summary>Deletes day folders older than the keep window (0 keeps forever). Returns how many.</summary>
    public static int Prune(string dataRoot, int keepDays, DateTimeOffset now)
    {
        string root = CryptoAsset.Root(dataRoot);
        if (keepDays <= 0 || !Directory.Exists(root)) return 0;
        // The cutoff is the UTC calendar date. With keepDays 3 on the 10th, folders dated the 6th
        // or earlier are deleted and the 7th is kept.
        DateOnly cutoff = DateOnly.FromDateTime(now.UtcDateTime.Date).AddDays(-keepDays);
        int removed = 0;
        foreach (string coinDir in Directory.EnumerateDirectories(root))
        {
            string data = Path.Combine(coinDir, "data");
            if (!Directory.Exists(data)) continue;
            foreach (string dayDir in Directory.EnumerateDirectories(data))
            {
                // Folder names that are not yyyyMMdd dates are left alone, and a folder that
                // cannot be deleted is skipped without being counted.
                if (DateOnly.TryParseExact(Path.GetFileName(dayDir), "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateOnly day) && day < cutoff)
                {
                    try { Directory.Delete(dayDir, true); removed++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        return removed;
    }

    /// <summary>
    /// The whole build, per coin: top up <c>daily.csv</c>, pull seven days of
    /// hourly candles, build the level file, then drop day folders past the keep
    /// window. Progress is reported per coin ("BTC (1/3)").
    /// </summary>
    public static async Task<CryptoBuildResult> RunAsync(string dataRoot, CryptoSettings settings,
        CoinbaseClient client, int keepDays, IProgress<string>? progress, CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<string> coins = settings.ActiveCoins().ToList();
        // Only the user's coins are recorded in the build log, so the added Bitcoin never decides
        // whether a build is due.
        var work = new List<string>(coins);
        // Bitcoin's daily history is always rebuilt, even when the user's coin
        // list doesn't include it.
        if (!work.Contains("BTC-USD", StringComparer.OrdinalIgnoreCase)) work.Add("BTC-USD");
        int built = 0, failed = 0;
        var errors = new List<string>();
        for (int n = 0; n < work.Count; n++)
        {
            string product = work[n];
            progress?.Report($"{CryptoAsset.Base(product)} ({n + 1}/{work.Count})");
            try
            {
                IReadOnlyList<OhlcBar> saved = LoadDaily(dataRoot, product);
                // An existing history is refetched from two days before its last bar, so the
                // partly formed last day gets replaced. Without a history, 300 days are requested.
                DateTimeOffset fetch = saved.Count > 0 ? saved[^1].Time - TimeSpan.FromDays(2) : now - TimeSpan.FromDays(300);
                IReadOnlyList<OhlcBar>? day = await client.CandlesAsync(product, 86400, fetch, now, ct, 150).ConfigureAwait(false);
                // A failed fetch is tolerated when a saved history exists: the old file is
                // rewritten and the levels are still rebuilt from it.
                if (day is null && saved.Count == 0)
                {
                    failed++;
                    errors.Add(CryptoAsset.Base(product) + ": " + (client.LastError ?? "no data"));
                    continue;
                }
                // Merge with what we already had: the exchange caps how far back a
                // daily request reaches, so throwing the old file away would wipe
                // months of history. New data wins where a day repeats.
                var merged = new SortedDictionary<long, OhlcBar>();
                // Keys are Unix seconds, so bars for the same moment collapse into one. The later
                // loop overwrites, which lets fresh candles win.
                foreach (OhlcBar b in saved) merged[b.Time.ToUnixTimeSeconds()] = b;
                foreach (OhlcBar b in day ?? Array.Empty<OhlcBar>()) merged[b.Time.ToUnixTimeSeconds()] = b;
                // History older than 400 days is dropped on every save, so the file stays bounded.
                List<OhlcBar> daily = merged.Values.Where(b => b.Time >= now - TimeSpan.FromDays(400)).ToList();
                SaveDaily(dataRoot, product, daily);
                IReadOnlyList<OhlcBar> hourly = await client.CandlesAsync(product, 3600,
                    now - TimeSpan.FromDays(7), now, ct, 150).ConfigureAwait(false) ?? Array.Empty<OhlcBar>();
                Levels(daily, hourly, now).Save(dataRoot, product);
                built++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
            {
                failed++;
                errors.Add(CryptoAsset.Base(product) + ": " + ex.Message);
            }
            // Polite to the public endpoint.
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        // Pruning runs even when every coin failed.
        int removed = Prune(dataRoot, keepDays, now);
        bool ok = built > 0 && failed == 0;
        string message = ok
            ? "Built " + built + (built == 1 ? " coin" : " coins") + (removed > 0 ? " · removed " + removed + " old day folders" : "")
            : built == 0
                ? "Coinbase didn't answer: " + string.Join("; ", errors.Take(3))
                : "Built " + built + ", failed " + failed + ": " + string.Join("; ", errors.Take(3));
        // A run with no built coin leaves the log untouched, so the build stays due and is
        // retried.
        if (built > 0) new CryptoBuildLog { LastRun = DateTimeOffset.Now, Coins = coins, Ok = ok, Message = message }.Save(dataRoot);
        return new CryptoBuildResult(built, failed, removed, message);
    }

    /// <summary>
    /// Up to ten decimals and no trailing zeros: 1.50 is written as 1.5, and culture never changes
    /// the separator.
    /// </summary>
    internal static string Number(decimal v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
}
