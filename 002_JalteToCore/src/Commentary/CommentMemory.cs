using System.Globalization;

namespace JalteTo.Core.Commentary;

/// <summary>
/// The conversation's memory: follow-ups on what the narrator already said.
/// When we say "hit" or "miss" — results — 60% of the time we give a follow-up: streaks of hits and misses, clustering of results
/// into gap-up/gap-down, and the earlier call on the same name. When the narrator reports a move — "VWAP retaken", day-high,
/// "big move" — 40% of the time a follow-up: how the last result on that name played out, and how far it has gone since it was last mentioned.
/// Deterministic so that tests can drive it: rng, clocks and the chances are set by the caller.
/// </summary>
public sealed class CommentMemory
{
    // Eastern time is done with the BCL directly: the same "Eastern Standard Time" zone used for the trading day.
    // A test can pass the identity for _toEt so nothing in the assertions depends on the host's local zone.
    private readonly Func<DateTimeOffset, DateTimeOffset> _toEt;

    /// <summary>Minimum number of turns between two follow-ups.</summary>
    public const int Spacing = 3;

    private readonly List<Call> _calls = [];      // radar gun fires
    private readonly List<Outcome> _results = []; // hit/miss

    private readonly Dictionary<string, (DateTimeOffset At, decimal Price)> _mention = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _gapUp = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _gapDown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting high lets the very first eligible turn get a follow-up.
    /// </summary>
    private int _turnsSinceFollow = 99; // no cluster right after the previous one

    /// <summary>Share of riff-eligible turns that get a follow-up on a result.</summary>
    public double ResultChance { get; set; } = 0.6;
    /// <summary>Share of riff-eligible turns that follow on a move.</summary>
    public double MoveChance { get; set; } = 0.4;

    public int Calls => _calls.Count;
    public int Results => _results.Count;

    public CommentMemory(Func<DateTimeOffset, DateTimeOffset>? toEt = null)
        => _toEt = toEt ?? Eastern;

    private static DateTimeOffset Eastern(DateTimeOffset t)
    {
        // If the zone can't be found or read, the time stays in its own offset and clock lines
        // show that offset.
        try { return TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return t; } // no tz data: already correct-ish
    }

    private string Clock(DateTimeOffset t) => _toEt(t).ToString("h:mm", CultureInfo.InvariantCulture);

    public static bool IsResult(CommentKind k) => k is CommentKind.SetupHit or CommentKind.SetupMiss or CommentKind.CubeHit or CommentKind.CubeMiss;
    private static bool IsHit(CommentKind k) => k is CommentKind.SetupHit or CommentKind.CubeHit;

    /// <summary>Record what the narrator said, so later calls can be checked against it.</summary>
    public void Said(CommentEvent e)
    {
        _turnsSinceFollow++;
        // Merged events are recorded like the main one, but the turn counter moves only once per
        // Said.
        foreach (var one in new[] { e }.Concat(e.Merged))
            Record(one);
    }

    private void Record(CommentEvent e)
    {
        // Events without a ticker leave no trace, not even a price mention.
        if (e.Ticker.Length == 0) return;
        switch (e.Kind)
        {
            case CommentKind.SetupPin:
            case CommentKind.CubeComplete:
                { _calls.Add(new Call(e.At, e.Ticker, e.Kind, e.Name, e.Up, e.Conditions)); break; }
            case CommentKind.Gap:
                { (e.Up ? _gapUp : _gapDown).Add(e.Ticker); break; }
            default:
                { if (IsResult(e.Kind)) _results.Add(new Outcome(e.At, e.Ticker, e.Name, IsHit(e.Kind), e.Up, e.MovePct)); break; }
        }
        // The mention is overwritten by every event with a positive price, including merged ones.
        // The "since we last checked in" comparison therefore needs FollowUp to read it before
        // Said replaces it.
        if (e.Price is > 0m and var p) _mention[ e.Ticker ] = (e.At, p);
        // Trimming 50 of the oldest once over 200 keeps each list between 151 and 200 entries. The
        // streaks, cluster counts and DaySoFar only see what is kept.
        if (_calls.Count > 200) _calls.RemoveRange(0, 50);
        if (_results.Count > 200) _results.RemoveRange(0, 50);
    }

    /// <summary>
    /// The follow-up riff for this event, or null for this turn.
    /// Never right after the previous cluster turn, never on join lines.
    /// </summary>
    public string? FollowUp(CommentEvent e, DateTimeOffset now, Random rng)
    {
        // _turnsSinceFollow goes up once per Said and resets to 0 only when a follow-up is
        // returned. At least three Said calls must pass before the next one.
        if (_turnsSinceFollow < 3 || e.Ticker.Length == 0 || e.Kind is CommentKind.Busy or CommentKind.Rollup) return null;
        var options = IsResult(e.Kind) ? ResultFollowUps(e, now) : MoveFollowUps(e, now);
        // The chance check is skipped when there are no options, so rng is only drawn on turns
        // that could riff. Tests that seed rng depend on this order. A chance of 1 always passes,
        // because NextDouble is below 1.
        if (options.Count == 0 || rng.NextDouble() > (IsResult(e.Kind) ? ResultChance : MoveChance)) return null;
        _turnsSinceFollow = 0;
        return options[rng.Next(options.Count)];
    }

    // --- the three clusters: hit/miss run, gap-up/down weather, calls on this name ---

    private List<string> ResultFollowUps(CommentEvent e, DateTimeOffset now)
    {
        var options = new List<string>();
        bool hit = IsHit(e.Kind);

        // The leading 1 counts this event itself, so the streak assumes FollowUp runs before Said
        // records it. If Said ran first, the event would be counted twice. Example: the last two
        // results were hits and this event is a hit, so the streak is 3 and the line fires.
        int streak = 1 + _results.AsEnumerable().Reverse().TakeWhile(r => r.Hit == hit).Count();
        if (hit && streak >= 3) options.Add($"That's {Count(streak)} hits in a row on the board.");
        else if (!hit && streak >= 2) options.Add($"{Cap(Count(streak))} misses in a row now on the board.");

        foreach (var (group, weather) in new[] { (_gapUp, "gap-up"), (_gapDown, "gap-down") })
        {
            if (!group.Contains(e.Ticker)) continue;
            // The 1 counts this event. Gap membership is checked against the sets as they stand
            // now, so earlier results on names gapped later are counted too.
            int n = 1 + _results.Count(r => r.Hit == hit && group.Contains(r.Ticker));
            if (n >= 2) options.Add($"{Cap(Ordinal(n))} {(hit ? "hit" : "miss")} for the {weather} names today.");
        }

        // Called earlier on the same name: between 3 minutes and 3 hours ago.
        var call = _calls.LastOrDefault(c => string.Equals(c.Ticker, e.Ticker, StringComparison.OrdinalIgnoreCase)
            && c.Name == e.Name && (now - c.At).TotalMinutes is >= 3 and <= 180);
        if (call != null)
        {
            string cond = IndicatorGlossary.Plain(call.Conditions, 2);
            string why = cond != null ? " on " + cond : "";
            // Don't restate HOW it hit: the exit reason already went out, and "took 2 min" right after "grabbed those" is two sentences saying one thing.
            options.Add(hit
                ? $"Remember, we flagged {call.Name} at {Clock(call.At)}{why}. It took {Speak.Minutes(e.Elapsed ?? now - call.At)}."
                : $"We flagged that one at {Clock(call.At)}{why}. This time the fail level came first.");
        }
        return options;
    }

    // --- how a move is worked after it's called out ---

    private List<string> MoveFollowUps(CommentEvent e, DateTimeOffset now)
    {
        var options = new List<string>();

        // That move did about what the move before it did — or not.
        bool? up = e.Kind switch
        {
            CommentKind.VwapUp or CommentKind.DayHigh => true,
            CommentKind.VwapDown or CommentKind.DayLow => false,
            CommentKind.BigMove => e.MovePct is { } d ? d > 0m : null,
            CommentKind.Gap or CommentKind.Breakout or CommentKind.Squeeze => e.Up,
            _ => null,
        };
        // Only results between 2 and 90 minutes old are used. A result from the same moment or an
        // old one gives no remark.
        var last = _results.LastOrDefault(r => string.Equals(r.Ticker, e.Ticker, StringComparison.OrdinalIgnoreCase) && (now - r.At).TotalMinutes is >= 2 and <= 90);
        if (last != null && up is bool move)
        {
            // A hit means price went the called way, so more of that direction is follow-through.
            // A miss means it went against the call, so the opposite direction is the same
            // pressure. Example: a miss on an up call expects down.
            bool expectedUp = last.Hit ? last.Up : !last.Up;
            string when = Clock(last.At);
            options.Add(last.Hit
                ? (move == expectedUp
                    ? $"That's follow-through after the {last.Name} hit at {when}."
                    : $"The {last.Name} move from {when} is getting tested now.")
                : (move == expectedUp
                    ? $"Same pressure that stopped {last.Name} at {when}."
                    : $"It's trying to recover after the {last.Name} miss at {when}."));
        }

        // How far it's gone since this ticker was last mentioned.
        if (e.Price is > 0m and var now_price && _mention.TryGetValue(e.Ticker, out var prev)
            && (now - prev.At).TotalMinutes >= 10 && prev.Price > 0m)
        {
            // Example: last mention 50.00, now 50.20, gives (0.20 / 50.00) * 100 = 0.40. That
            // clears the 0.3 threshold.
            decimal pct = Math.Round((now_price - prev.Price) / prev.Price * 100m, 2);
            if (Math.Abs(pct) >= 0.3m)
                options.Add($"Since we last checked in at {Clock(prev.At)}, {{ticker}}'s {(pct > 0 ? "up " : "down ")}" +
                            $"{{pct:{Math.Abs(pct).ToString(CultureInfo.InvariantCulture)}}}.");
        }
        return options;
    }

    /// <summary>
    /// One whole-board line: where the calls stand so far today, with the best hit's move.
    /// Null below 3 results.
    /// </summary>
    public string? DaySoFar()
    {
        // Below three results a scorecard says too little to be worth a line.
        if (_results.Count < 3) return null;
        int h = _results.Count(r => r.Hit), m = _results.Count - h;
        string line = $"Day so far on our list: {h} {(h == 1 ? "hit" : "hits")} and {m} {(m == 1 ? "miss." : "misses.")}";
        // Only hits with a known move compete. The ranking is by size, so a large down move can be
        // the best.
        var best = _results.Where(r => r.Hit && r.Move.HasValue).OrderByDescending(r => Math.Abs(r.Move!.Value)).FirstOrDefault();
        if (best != null) line += $" Best move: {best.Ticker}, {{pct:{Math.Abs(best.Move!.Value).ToString(CultureInfo.InvariantCulture)}}}.";
        return line;
    }

    // --- small sentence helpers ---

    private static string Count(int n) => n switch { 2 => "two", 3 => "three", 4 => "four", 5 => "five", 6 => "six", _ => n.ToString(CultureInfo.InvariantCulture) };
    private static string Ordinal(int n) => n switch { 2 => "second", 3 => "third", 4 => "fourth", 5 => "fifth", _ => n + "th" };
    /// <summary>
    /// An empty string is returned as it is, so s[0] is never read on it.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public void Clear()
    {
        _calls.Clear();
        _results.Clear();
        _mention.Clear();
        _gapUp.Clear();
        _gapDown.Clear();
        // Reset to the starting value so the first turn after Clear can follow up again.
        _turnsSinceFollow = 99;
    }

    private sealed record Call(DateTimeOffset At, string Ticker, CommentKind Kind, string Name, bool Up, IReadOnlyList<string> Conditions);
    private sealed record Outcome(DateTimeOffset At, string Ticker, string Name, bool Hit, bool Up, decimal? Move = null);
}
