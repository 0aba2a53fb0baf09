using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace JalteTo.Core.Simulation;

/// <summary>One second: its moment, the front-month price in effect, and which signals are printed at that
/// moment. Ids are interned — one array per distinct combination, shared by every tick in it.</summary>
public sealed record SimTick(
    DateTimeOffset At,
    decimal Price,
    int[] Signals,
    // The market reading as of this second. Null where the source had none.
    decimal? MarketPct,
    // The verdict cycle as of this second: its count LONG and SHORT. Null when there was no cycle then, and
    // then no verdict is in effect.
    int? Long,
    int? Short,
    // Whether the cycle stood against each direction.
    bool AgainstLong,
    bool AgainstShort);

/// <summary>One minute's bar: its start, high and low.</summary>
public readonly record struct SimBar(DateTimeOffset At, decimal High, decimal Low);

/// <summary>One replay day for one ticker — its seconds and the one-minute bars beside them.</summary>
public sealed class SimTape
{
    public string Ticker { get; init; } = "";

    public System.DateOnly Day { get; init; }

    /// <summary>The source revision this tape was built from; a cached file is only read back for the same key.</summary>
    public string Key { get; init; } = "";

    // The file layout's version: a file written in another one is not read back.
    public const int FormatVersion = 1;

    // Signal names; ticks refer to them by index.
    public List<string> Ids { get; init; } = new();

    public List<SimTick> Ticks { get; init; } = new();

    public List<SimBar> Bars { get; init; } = new();

    /// <summary>The moment this day's own session closed, and the last price it printed.</summary>
    public DateTimeOffset SessionClose { get; init; }

    public decimal LastClose { get; init; }

    /// <summary>Where builds are cached: one file per ticker per day.</summary>
    public static string PathFor(string dataRoot, string ticker, System.DateOnly day)
        => Path.Combine(dataRoot, "sim", "cache",
            ticker.ToUpperInvariant() + "_" + day.ToString("yyyyMMdd", Inv) + ".tape.gz");

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        using (var f = File.Create(tmp))
        using (var gz = new GZipStream(f, CompressionLevel.Fastest))
        using (var w = new StreamWriter(gz, new UTF8Encoding(false)))
        {
            // The key goes last on this line so that any '|' inside it only adds trailing fields.
            // The reader rejoins those fields.
            w.WriteLine($"TAPE|{FormatVersion}|{Ticker}|{Day.ToString("yyyy-MM-dd", Inv)}|{Key}");
            w.WriteLine($"CLOSE|{SessionClose.ToString("O", Inv)}|{LastClose.ToString(Inv)}");
            w.WriteLine("IDS|" + string.Join(",", Ids));
            foreach (var b in Bars)
                w.WriteLine($"B|{b.At.ToUnixTimeSeconds().ToString(Inv)}|{b.High.ToString(Inv)}|{b.Low.ToString(Inv)}");
            // Signals go as indexes into IDS.
            foreach (var t in Ticks)
                w.WriteLine($"T|{t.At.ToUnixTimeSeconds().ToString(Inv)}|{t.Price.ToString(Inv)}|{t.MarketPct?.ToString(Inv) ?? ""}|{t.Long?.ToString(Inv) ?? ""}|{t.Short?.ToString(Inv) ?? ""}|{(t.AgainstLong ? "L" : "") + (t.AgainstShort ? "S" : "")}|{string.Join(".", t.Signals)}");
        }
        // Writing to a temporary file and then moving it means a crash mid-write never leaves a
        // truncated file at the cached path.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Null when the file is missing, a different revision — or when it can't be read at all. An
    /// existing-but-unreadable cache is still a cache miss.</summary>
    public static SimTape? Load(string path, string key)
    {
        try { return File.Exists(path) ? LoadCore(path, key) : null; }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
                                   or IndexOutOfRangeException or OverflowException or UnauthorizedAccessException)
        { return null; }
    }

    // The unguarded reader. Any throw belongs to Load above, which turns decode failures into a cache miss.
    private static SimTape? LoadCore(string path, string key)
    {
        using (var f = File.OpenRead(path))
        using (var gz = new GZipStream(f, CompressionMode.Decompress))
        using (var r = new StreamReader(gz, Encoding.UTF8))
        {
            string? head = r.ReadLine();
            var h = (head ?? "").Split('|');
            // The key is written last and rejoined from every field after the fourth, so a key
            // containing '|' still compares whole. A key whose '/' became '|' also matches.
            // Anything else returns null, and the whole file counts as a cache miss.
            if (h.Length < 5 || h[0] != "TAPE" || h[1] != FormatVersion.ToString(Inv)
                || string.Join("|", h.Skip(4)) is var fileKey
                && fileKey != key && fileKey != key.Replace('/', '|'))
                return null;
            // If no CLOSE line was read, stamps stay in UTC, SessionClose is MinValue, and
            // LastClose is 0.
            TimeSpan offset = TimeSpan.Zero;
            var stamp = DateTimeOffset.MinValue;
            decimal lastClose = 0;
            var ids = new List<string>();
            var ticks = new List<SimTick>();
            var bars = new List<SimBar>();
            // A day's seconds mostly repeat a handful of signal combinations: one array per distinct set.
            var interned = new Dictionary<string, int[]>(StringComparer.Ordinal);
            // Every tick with equal signal text receives the very same array, and Play relies on
            // that. Empty text maps to the shared empty array rather than to a parse of "".
            int[] Intern(string text) => interned.TryGetValue(text, out var hit) ? hit
                : interned[text] = text.Length == 0 ? Array.Empty<int>()
                    : text.Split('.').Select(w => int.Parse(w, Inv)).ToArray();
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                var p = line.Split('|');
                switch (p[0])
                {
                    // Seconds and bars are stamped in the session close's offset. CLOSE is written before them,
                    // so the offset is known by the time they are read.
                    case "CLOSE":
                        stamp = DateTimeOffset.Parse(p[1], Inv, DateTimeStyles.RoundtripKind);
                        offset = stamp.Offset;
                        lastClose = decimal.Parse(p[2], Inv); break;
                    // An empty list gives no ids rather than one empty name.
                    case "IDS": ids = p[1].Length == 0 ? new List<string>() : p[1].Split(',').ToList(); break;
                    case "B": bars.Add(new SimBar(DateTimeOffset.FromUnixTimeSeconds(long.Parse(p[1], Inv)).ToOffset(offset),
                                                  decimal.Parse(p[2], Inv), decimal.Parse(p[3], Inv))); break;
                    case "T":
                        // A line with fewer than eight fields throws IndexOutOfRangeException, and
                        // Load turns that into a miss.
                        ticks.Add(new SimTick(DateTimeOffset.FromUnixTimeSeconds(long.Parse(p[1], Inv)).ToOffset(offset),
                            decimal.Parse(p[2], Inv), Intern(p[7]),
                            p[3].Length == 0 ? null : decimal.Parse(p[3], Inv),
                            p[4].Length == 0 ? null : int.Parse(p[4], Inv),
                            p[5].Length == 0 ? null : int.Parse(p[5], Inv),
                            p[6].Contains('L'), p[6].Contains('S'))); break;
                }
            }
            // The returned key is the caller's key, not the form stored in the file.
            return new SimTape { Ticker = h[2], Day = System.DateOnly.ParseExact(h[3], "yyyy-MM-dd", Inv),
                Key = key, Ids = ids, Ticks = ticks, Bars = bars, SessionClose = stamp, LastClose = lastClose };
        }
    }

    /// <summary>Plays the whole day through every version in one pass — every second of it, every version in
    /// the same breath — and returns the rows each would have written. <paramref name="isCheck"/> marks the
    /// rows it produces.</summary>
    public List<SimRow> Play(IReadOnlyList<SimVersion> versions, Core.Market.SetupBook schedule, bool isCheck,
                             bool sameMinuteAsMiss, out int sameMinute)
    {
        sameMinute = 0;
        var rows = new List<SimRow>();
        // With no ticks or no versions, the result is an empty list and sameMinute stays 0.
        if (Ticks.Count == 0 || versions.Count == 0) return rows;
        // One IReadOnlySet per distinct signal combination, keyed by the interned array's reference.
        var sets = new Dictionary<int[], IReadOnlySet<string>>(ReferenceEqualityComparer.Instance);

        // This cache is keyed by array reference, not contents. It only collapses work because the
        // reader hands every tick with the same text the same array. Ticks built some other way
        // get one set per array, which is still correct.
        IReadOnlySet<string> SignalSet(int[] ids) => sets.TryGetValue(ids, out var s) ? s
            : sets[ids] = new HashSet<string>(ids.Select(i => Ids[i]), StringComparer.OrdinalIgnoreCase);

        // Each version runs its own setup under the schedule's times and cooldown.
        var trackers = versions.Select(_ => new Core.Market.SetupTracker()).ToList();
        // Each version gets its own single-setup book, so cooldowns and hits never cross between
        // versions.
        var books = versions.Select(v => new Core.Market.SetupBook
        {
            Setups = new List<Core.Market.SetupDefinition> { v.Def },
            StartTime = schedule.StartTime, StopTime = schedule.StopTime,
            CooldownMinutes = schedule.CooldownMinutes,
            LogPreStart = false,
        }).ToList();

        // Every tick is one second. Seconds without a cycle carry no verdict.
        var verdicts = new Dictionary<string, Core.Market.CycleVerdict>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Ticks)
        {
            // A verdict stands only when both counts are present. Otherwise the previous second's
            // verdict is removed, so it never carries over.
            if (t.Long is int bl && t.Short is int bs)
                verdicts[Ticker] = new Core.Market.CycleVerdict
                    { Long = bl, Short = bs, AgainstLong = t.AgainstLong, AgainstShort = t.AgainstShort };
            else verdicts.Remove(Ticker);
            // The market clock advances per replayed second, so anything keyed to it reads this second.
            using var _ = Core.Market.SimClock.At(t.At, t.MarketPct, verdicts);
            // Each second is offered to the trackers as a batch of just this ticker.
            var batch = new List<(string Ticker, decimal? Price, IReadOnlySet<string> Signals)>
            { (Ticker, t.Price, SignalSet(t.Signals)) };
            var now = t.At; var nowTz = TimeOnly.FromTimeSpan(now.TimeOfDay);
            for (int v = 0; v < versions.Count; v++)
                trackers[v].Sync(batch, books[v], now, 2000, sessionClose: SessionClose, etClock: nowTz, running: null);
        }

        // The session is over: whatever is still open is judged once more as of just past the close.
        using (Core.Market.SimClock.At(SessionClose, Ticks[Ticks.Count - 1].MarketPct, verdicts))
        {
            var sessionEnd = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase) { [Ticker] = LastClose };
            // Judging one second past the close puts the moment after every replayed tick,
            // including one stamped at the close itself.
            foreach (var tr in trackers) tr.Evaluate(sessionEnd, SessionClose.AddSeconds(1));
        }

        // Pre-start and demo hits are dropped; every other hit becomes a row.
        for (int v = 0; v < versions.Count; v++)
            foreach (var h in trackers[v].Hits.Where(h => !h.PreStart && !h.Demo))
            {
                string result = h.Status switch
                {
                    Core.Market.SetupStatus.Hit => "hit",
                    Core.Market.SetupStatus.Miss => "miss",
                    Core.Market.SetupStatus.Expired => "exp",
                    _ => "open",
                };
                // A hit whose minute bar also reached the fail price can't tell which came first. Those rows
                // are counted and, when asked, settled as misses.
                bool racedMove = false;
                // This finds the bar whose minute holds the resolve moment. For example, a resolve
                // at 10:31:20 matches the bar stamped 10:31:00. A Down setup raced if that bar's
                // high reached the fail price. Any other direction raced if the low reached it.
                if (result == "hit" && h.ResolvedAt is { } ra && h.FailPrice is { } fp)
                    foreach (var b in Bars)
                        if (b.At <= ra && ra < b.At.AddMinutes(1))
                        { racedMove = h.Direction == Core.Market.SetupDirection.Down ? b.High >= fp : b.Low <= fp; break; }
                decimal? realized = h.RealizedPct;
                if (racedMove)
                {
                    // This is counted whether or not the row is then turned into a miss.
                    sameMinute++;
                    if (sameMinuteAsMiss)
                    { result = "miss";
                      // If no move can be computed from trigger and fail price, the tracker's
                      // realized move is kept.
                      realized = Core.Market.SetupEvaluation.MovePct(h.TriggerPrice, h.FailPrice) ?? realized; }
                }
                rows.Add(new SimRow(versions[v].Id, Ticker, Day, isCheck,
                    Status: result, RealizedPct: realized, Up: h.Direction != Core.Market.SetupDirection.Down,
                    TriggeredAt: h.TriggeredAt, ResolvedAt: h.ResolvedAt, Cycle: h.Cycle, Market: h.Market,
                    SameMinute: racedMove)
                    // The original's rows carry the signals that held at trigger.
                    { On = versions[v].IsOriginal ? OnAt(h.TriggeredAt) : null });
            }

        string[] OnAt(DateTimeOffset at)
        {
            // The last tick at or before the moment.
            int lo = 0, hi = Ticks.Count - 1, best = 0;
            while (lo <= hi)
            {
                int m = (lo + hi) / 2;
                if (Ticks[m].At <= at) { best = m; lo = m + 1; } else hi = m - 1;
            }
            return SignalSet(Ticks[best].Signals).ToArray();
        }

        return rows;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
