using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Windows.Threading;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Simulation;
using JalteTo.App.Dashboard;

namespace JalteTo.App.Simulation;

/// <summary>The replay player: finds the play days of saved data, feeds the versioned engines their
/// actual decision inputs as the session plays, and scores the versions against the day's outcomes.
/// </summary>
public sealed class SetupReplay()
{
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    /// <summary>The folder holding each ticker's saved data.</summary>
    public required string DataRoot { get; init; }

    /// <summary>The bar interval handed to the card and its snapshot; part of every tape key.</summary>
    public int? Interval { get; init; }

    /// <summary>The schedule the versions are played against.</summary>
    public required SetupBook Schedule { get; init; }

    /// <summary>Running total of same-minute cases reported by the plays.</summary>
    public int SameMinute { get; private set; }

    /// <summary>How many tapes this replayer had to build rather than load.</summary>
    public int Built { get; private set; }

    /// <summary>Tapes by (ticker, day), loaded or built once per replayer; a null entry marks a day
    /// without a usable session, so it isn't built again.</summary>
    private readonly ConcurrentDictionary<(string Ticker, DateOnly Day), SimTape?> _tapes = new();

    /// <summary>Passed to every play as its same-minute setting. On by default.</summary>
    public bool SameMinuteAsMiss { get; init; } = true;

    /// <summary>One day's market read per slice, filled once per day when the session first builds.
    /// A slice counts only when at least 5 tickers report it.</summary>
    private readonly Dictionary<DateOnly, Dictionary<TimeSpan, decimal>> _market = [];

    /// <summary>The bar file's lines per ticker with the file's write time, so an unchanged file is read once.</summary>
    private readonly Dictionary<string, (long Mtime, string[] Lines)> _barLines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The trading days with saved session data for any of the tickers, oldest first: past days,
    /// and today once it is 16:05 Eastern or later.</summary>
    /// <param name="dataRoot">The folder holding each ticker's saved data.</param>
    /// <param name="tickers">The tickers whose day folders are scanned.</param>
    public static List<DateOnly> Days(string dataRoot, IReadOnlyList<string> tickers)
    {
        // SortedSet keeps the days unique when several tickers share a date, and yields them
        // oldest first.
        var found = new SortedSet<DateOnly>();
        var now = SessionSlicePlan.EasternNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        // Today counts only from 16:05 Eastern, once the 16:00 close has passed and the day's file
        // has had time to be written.
        var closed = now.TimeOfDay >= new TimeSpan(16, 5, 0);
        foreach (var ticker in tickers)
        {
            var dir = Path.Combine(dataRoot, ticker, "data");
            if (!Directory.Exists(dir))
                continue;
            foreach (var sub in Directory.GetDirectories(dir))
            {
                var name = Path.GetFileName(sub);
                // The length check keeps out names such as "2024011" or "202401015" before
                // parsing; weekends and market holidays are dropped by the calendar.
                if (name.Length != 8
                    || !DateOnly.TryParseExact(name, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.None, out var day)
                    || !MarketCalendar.IsTradingDay(day))
                    continue;
                // A day folder without current_data.csv is skipped, since no session bars can be
                // read from it.
                if ((day < today || day == today && closed) && File.Exists(Path.Combine(sub, "current_data.csv")))
                    found.Add(day);
            }
        }
        return found.ToList();
    }

    /// <summary>The day's market read, built once: per 1-min slice, the cross-sectional mean of each
    /// market ticker's %-change from its previous close, rounded to two places. Slices reported by
    /// fewer than 5 tickers are left out.</summary>
    /// <param name="day">The day whose market read is wanted.</param>
    private Dictionary<TimeSpan, decimal>? MarketFor(DateOnly day)
    {
        // A cached null can't occur here: the stored result is always a dictionary, possibly
        // empty.
        if (_market.TryGetValue(day, out var m))
            return m;
        var sum = new Dictionary<TimeSpan, (decimal S, int N)>();
        Dictionary<TimeSpan, decimal>? result;
        foreach (var t in MarketTickers)
        {
            var prev = PrevClose(t, day);
            // A missing or non-positive previous close would make the percent change undefined, so
            // that ticker adds nothing to the day.
            if (!prev.HasValue || prev.Value <= 0)
                continue;
            foreach (var b in SessionBarsFor(t, day))
            {
                // Slices are keyed by Eastern time of day, so bars stamped in other offsets still
                // land in the same slice.
                var slice = TimeZoneInfo.ConvertTime(b.Time, Eastern).TimeOfDay;
                // Example: a previous close of 50 and a close of 50.50 give (0.50 / 50) * 100 =
                // 1.00 percent.
                var chg = (b.Close - prev.Value) / prev.Value * 100m;
                sum[slice] = sum.TryGetValue(slice, out var seen) ? (seen.S + chg, seen.N + 1) : (chg, 1);
            }
        }
        // Example: five tickers at 1.00, 0.50, -0.25, 0.75 and 0.40 average 2.40 / 5 = 0.48; four
        // tickers leave the slice out.
        result = sum.Where(x => x.Value.N >= 5)
                    .ToDictionary(x => x.Key, x => decimal.Round(x.Value.S / x.Value.N, 2));
        _market[day] = result;
        return result;
    }

    /// <summary>The tickers whose cross-sectional average is the market read.</summary>
    public IReadOnlyList<string> MarketTickers { get; init; } = [];

    /// <summary>The close of the last session with bars, looking back at most a week, so a Monday finds Friday's close.</summary>
    private decimal? PrevClose(string ticker, DateOnly day)
    {
        // Seven days back covers a weekend plus a long holiday; a longer gap yields null and the
        // ticker is skipped.
        for (var back = 1; back <= 7; back++)
        {
            var bars = SessionBarsFor(ticker, day.AddDays(-back));
            if (bars.Count > 0)
                return bars[^1].Close;
        }
        return null;
    }

    /// <summary>The day's regular-session bars for one ticker from the data folder, in time order; empty
    /// when the day's file is missing or can't be read.</summary>
    public IReadOnlyList<OhlcBar> SessionBarsFor(string ticker, DateOnly day)
    {
        var f = DayFile(ticker, day, "current_data.csv");
        if (!File.Exists(f)) return [];
        try
        {
            // The open bound is inclusive and the close exclusive, so a bar stamped 16:00 is not
            // part of the session.
            var open = new TimeSpan(9, 30, 0); var close = new TimeSpan(16, 0, 0);
            return SessionBars.FromRows(SimpleCsv.ReadRows(f))
                              .Where(b => { var e = TimeZoneInfo.ConvertTime(b.Time, Eastern);
                                            // The date check drops bars from other days that share
                                            // the file, including ones whose UTC date differs from
                                            // the Eastern one.
                                            return DateOnly.FromDateTime(e.DateTime) == day && e.TimeOfDay >= open && e.TimeOfDay < close; })
                              .OrderBy(b => b.Time).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The path of one of a ticker's saved files for a day.</summary>
    private string DayFile(string ticker, DateOnly day, string name) =>
        Path.Combine(DataRoot, ticker, "data", day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), name);

    /// <summary>The app's version, part of every tape key so tapes of different builds aren't mixed.</summary>
    private static readonly string AppVersion = (Assembly.GetEntryAssembly()?
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev").Split('+')[0];

    /// <summary>The key a tape is fingerprinted by.</summary>
    /// <remarks>Joins the app version, the interval, the write stamps of the day's data and snapshot
    /// files, the bar lines before the day and the market ticker count, so changing any of them
    /// makes a saved tape stale.</remarks>
    /// <param name="ticker">The ticker to key.</param>
    /// <param name="day">The day whose saved-data fingerprint we compute.</param>
    private string KeyFor(string ticker, DateOnly day)
    {
        // A missing file stamps as "-", so a file appearing or disappearing later still changes
        // the key.
        static string Stamp(string path) => File.Exists(path)
            ? File.GetLastWriteTimeUtc(path).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";
            var snap = DayFile(ticker, day, "horizon_daily.csv");
            return string.Join(";", AppVersion, Interval?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
            Stamp(DayFile(ticker, day, "current_data.csv")), Stamp(snap), BarsBefore(ticker, day),
            MarketTickers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }


     /// <summary>The last three bar-file lines dated before the day, so a changed history changes the key;
     /// "-" when the file is missing or can't be read.</summary>
     private string BarsBefore(string ticker, DateOnly day)
     {
         // Reading the bar file is what lets a changed history make a tape stale even when the
         // day's own files are unchanged.
         var path = Cycle.BarsPath(DataRoot, ticker);
         if (!File.Exists(path))
             return "-";
         try
         {
             var m = File.GetLastWriteTimeUtc(path).Ticks;
             // A new write time invalidates the cached lines, so an edited file is read again.
             if (!_barLines.TryGetValue(ticker, out var hit) || hit.Mtime != m)
             {
                 hit = (m, File.ReadAllLines(path));            // one read per ticker while unchanged
                 _barLines[ticker] = hit;
             }
             var cut = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
             // Skip(1) leaves out the header row. Lines begin with an ISO date, so an ordinal
             // compare of the first 10 characters orders them by date.
             var prior = hit.Lines.Skip(1).Where(l => l.Length >= 10
                 && string.CompareOrdinal(l, 0, cut, 0, 10) < 0).ToList();
             return string.Join("/", prior.TakeLast(3));        // the last 3 lines inside the key
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         { return "-"; }
     }

    /// <summary>The tapes for every ticker on every day: loaded from disk when the saved key still
    /// matches, otherwise built and saved. Days without a usable session are left out.</summary>
    /// <param name="tickers">The tickers to replay.</param>
    /// <param name="days">The days to replay.</param>
    /// <param name="progress">Status lines for the caller; may be null.</param>
    /// <param name="ct">Cancels loading and building.</param>
    public async Task<List<SimTape>> TapesAsync(IReadOnlyList<string> tickers, IReadOnlyList<DateOnly> days,
                                                IProgress<string> progress, CancellationToken ct)
    {
        // Every (ticker, day) pair is wanted, so the result holds at most tickers × days tapes, in
        // day-then-ticker order.
        var wanted = days.SelectMany(d => tickers.Select(t => (t, d))).ToList();
        var missing = wanted.Where(w => !_tapes.ContainsKey(w)).ToList();
        if (missing.Count > 0)
        {
            progress?.Report($"Loading {missing.Count} saved tapes…");
            // Keys are computed up front on this thread because KeyFor fills the unsynchronised
            // bar-line cache.
            var keys = missing.ToDictionary(m => m, m => KeyFor(m.Item1, m.Item2));
            await Task.Run(() => Parallel.ForEach(missing,
                new ParallelOptions { CancellationToken = ct }, m =>
                {
                    // A load returns null when the saved file is missing or its key differs; the
                    // pair then falls through to a build.
                    var loaded = SimTape.Load(SimTape.PathFor(DataRoot, m.Item1, m.Item2), keys[m]);
                    if (loaded is not null)
                        _tapes[m] = loaded;
                }), ct);
            // Building runs one at a time here because Build fills the unsynchronised market cache
            // and bar-line cache.
            var toBuild = missing.Where(m => !_tapes.ContainsKey(m)).ToList();
            var n = 0;
            foreach (var (ticker, day) in toBuild)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Building tape {++n}/{toBuild.Count}: {ticker} {day:MMM d} (first time only)…");
                var tape = Build(ticker, day, keys[(ticker, day)]);
                // A null tape is stored too, so a day with too few bars is not built again by this
                // replayer.
                _tapes[(ticker, day)] = tape;
                if (tape is not null)
                {
                    Built++;
                    // A failed save costs only a rebuild next time, so file errors are ignored.
                    try { tape.Save(SimTape.PathFor(DataRoot, ticker, day)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                // Yielding at background priority lets the UI repaint the progress text between
                // builds.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
        }
        return wanted.Select(w => _tapes.TryGetValue(w, out var t) ? t : null)
                     .Where(t => t is not null).Cast<SimTape>().ToList();
    }

    /// <summary>Plays every version over every tape in parallel, with the same grader, and returns all
    /// the rows together.</summary>
    /// <param name="versions">The versions to compare; each decides independently.</param>
    /// <param name="tapes">Tapes to play, from <see cref="TapesAsync"/>; a ticker may repeat across days.</param>
    /// <param name="check">Days whose plays are flagged for checking.</param>
    /// <param name="ct">Cancels the plays.</param>
    public async Task<List<SimRow>> ScoreAsync(IReadOnlyList<SimVersion> versions,
                                               IReadOnlyList<SimTape> tapes, ISet<DateOnly> check,
                                               CancellationToken ct)
    {
        var rows = new ConcurrentBag<List<SimRow>>();
        var same = 0;
        await Task.Run(() => Parallel.ForEach(tapes,
            new ParallelOptions { CancellationToken = ct }, tape =>
            {
                var rs = tape.Play(versions, Schedule, check.Contains(tape.Day), SameMinuteAsMiss, out var n);
                // Each play reports its own same-minute count; Interlocked sums them across the
                // parallel workers.
                Interlocked.Add(ref same, n);
                rows.Add(rs);
            }), ct).ConfigureAwait(true);
        // The total is added after the parallel run, so the property is never written from several
        // threads.
        SameMinute += same;
        return rows.SelectMany(x => x).ToList();
    }

    /// <summary>Build one ticker's played session tape.</summary>
    /// <param name="ticker">The ticker whose session is built.</param>
    /// <param name="day">The day being replayed.</param>
    /// <param name="key">The <see cref="SimTape.Key"/> the tape is fingerprinted by.</param>
    /// <remarks>Returns null when the session has fewer than 30 bars.</remarks>
    private SimTape? Build(string ticker, DateOnly day, string key)
    {
        var bars = SessionBarsFor(ticker, day);
        // A tape needs at least 30 bars; shorter sessions return null, which callers treat as no
        // usable session.
        if (bars.Count < 30) return null;                       // early close / holiday-ish — skip
        var prevClose = PrevClose(ticker, day);                  // the card's anchor
        var market = MarketFor(day);
        var cycles = new Dictionary<string, CycleVerdict>(StringComparer.OrdinalIgnoreCase);
        // The offset is taken at noon, so a daylight-saving switch in the early hours doesn't
        // shift the session times.
        var zone = Eastern.GetUtcOffset(day.ToDateTime(new TimeOnly(12, 0)));
        var feedStart = new DateTimeOffset(day.ToDateTime(new TimeOnly(9, 29)), zone);
        var sessionClose = new DateTimeOffset(day.ToDateTime(new TimeOnly(16, 0)), zone);
        // The signal ids seen on this tape: a tick's signals are indices into this list.
        var ids = new List<string>();
        var idIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The market read is looked up by the whole minute; seconds are dropped.
        decimal? MarketAt(TimeSpan tod) => market.TryGetValue(new TimeSpan(tod.Hours, tod.Minutes, 0), out var m) ? m : null;
        int[] Encode(HashSet<string> set)
        {
            var ix = new List<int>(set.Count);
            foreach (var id in set)
            {
                if (!idIndex.TryGetValue(id, out var i)) { i = ids.Count; ids.Add(id); idIndex[id] = i; }
                ix.Add(i);
            }
            // Sorting makes the encoding independent of set order, so the same signals always give
            // the same key.
            ix.Sort(); return [.. ix];
        }
        var card = new TickerCard();
        // The snapshot is applied at 09:29, one minute before the open, with no market read yet.
        using (SimClock.At(feedStart, null, cycles))
            card.ApplySnapshot(TickerSnapshotLoader.Load(DataRoot, ticker, null, Interval, day));
        var ticks = new List<SimTick>(bars.Count * 4);
        var barsOut = new List<SimBar>(bars.Count);
        var signals = Array.Empty<int>();               // the encoded subscription (ids into [ids])
        var signalsKey = "";                            // its canonical form, to split on CHANGE only
        for (int i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            var eastT = TimeZoneInfo.ConvertTime(bar.Time, Eastern);
            barsOut.Add(new JalteTo.Core.Simulation.SimBar(eastT, bar.High, bar.Low));
            // Each bar becomes four price ticks: a green bar goes open, low, high, close; a red
            // one goes open, high, low, close.
            var path = bar.Close >= bar.Open ? new[] { bar.Open, bar.Low, bar.High, bar.Close }            // green (or doji)
                  : new[] { bar.Open, bar.High, bar.Low, bar.Close };                                      // red
            var marketNow = MarketAt(eastT.TimeOfDay);              // this bar's market read
            for (int k = 0; k < 4; k++)
            {
                // The ticks fall at 5, 20, 35 and 50 seconds into the minute.
                var t = eastT.AddSeconds(k * 15 + 5);
                var p = path[k];
                int[]? drop = null; int? cl = null, cs = null; bool aL = false, aS = false;
                // The simulated clock for this tick, with the market read and the cycle verdicts so far.
                using (SimClock.At(t, marketNow, cycles))
                {
                    // Earlier bars are passed only on the first tick, so the card sees bar i as
                    // still forming.
                    if (k == 0)
                        card.ApplySessionBars(Enumerable.Take(bars, i).ToList(), Interval); // the bars before this one
                    card.ApplyLastPrice(p, "sim", null, prevClose);
                    // Signals are read only on the first and last tick of a bar; the two middle
                    // ticks carry the last set forward.
                    if (k == 0 || k == 3)                           // first and last tick of each bar only
                    {
                        var set = Encode(card.ReadConvergenceSignals());
                        var setKey = string.Join(".", set);
                        // The stored array is replaced only when the set changes, so ticks with
                        // unchanged signals share one array.
                        if (setKey != signalsKey) { signals = set; signalsKey = setKey; }
                    }
                    drop = signals;
                    if (card.RefreshCycle() is CycleVerdict v)
                    { cl = v.Long; cs = v.Short; aL = v.AgainstLong == true; aS = v.AgainstShort == true; cycles[ticker] = v; }
                    else cycles.Remove(ticker);
                }
                ticks.Add(new SimTick(t, p, drop, marketNow, cl, cs, aL, aS));
            }
        }
        return new SimTape { Ticker = ticker, Day = day, Key = key, Ids = ids, Ticks = ticks, Bars = barsOut,
                             SessionClose = sessionClose, LastClose = bars[^1].Close };
    }
}
