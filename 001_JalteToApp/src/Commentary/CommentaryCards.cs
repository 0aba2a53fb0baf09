using JalteTo.Core.Commentary;
using JalteTo.Core.Files;

namespace JalteTo.App.Commentary;

/// <summary>
/// One followed trade idea from entry to result: a setup hit or an armed cube, with its levels and
/// its time window. The hub moves its card and calls its milestones from it.
/// </summary>
public sealed class CommentArc
{
    public string ArcId { get; init; } = "";
    public string Ticker { get; init; } = "";
    public string Name { get; init; } = "";
    public string Glyph { get; init; } = "";
    public bool Up { get; init; } = true;
    public bool IsCube { get; init; }
    public decimal Entry { get; init; }
    public decimal Target { get; init; }
    public decimal Fail { get; init; }
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset Deadline { get; init; }

    private readonly HashSet<CommentKind> _said = new();

    /// <summary>
    /// The milestone this price reaches for the first time, if any: halfway to the target, near
    /// the target (80% of the way), near the fail level (80% of the way) or three quarters of the
    /// window gone without progress. Each one is called once per arc.
    /// </summary>
    public CommentKind? Milestone(decimal price, DateTimeOffset now)
    {
        if (Entry <= 0) return null;
        var toTarget = Target - Entry;
        var toFail = Fail - Entry;
        var towardTarget = toTarget == 0 ? 0 : (price - Entry) / toTarget;
        var towardFail = toFail == 0 ? 0 : (price - Entry) / toFail;
        var window = (Deadline - Start).TotalSeconds;
        var used = window <= 0 ? 0 : (now - Start).TotalSeconds / window;
        CommentKind? kind = towardTarget >= 0.8m ? CommentKind.NearTarget
            : towardFail >= 0.8m ? CommentKind.NearFail
            : towardTarget >= 0.5m ? CommentKind.AbandonArmed
            : used >= 0.75 && towardTarget <= 0 ? CommentKind.MilestoneTimeLow
            : null;
        return kind is { } k && _said.Add(k) ? k : null;
    }
}

/// <summary>The overlay card state the hub keeps per arc or caption: what the page draws for it.</summary>
public sealed class CardInfo
{
    public string Id { get; init; } = "";
    /// <summary>"setup" or "cube".</summary>
    public string Kind { get; set; } = "setup";
    public CommentArc? Arc { get; set; }
    public string Ticker { get; set; } = "";
    public string Name { get; set; } = "";
    public string Glyph { get; set; } = "";
    public bool Up { get; set; } = true;
    public string State { get; set; } = "";
    public string Label { get; set; } = "";
    public List<string> Conds { get; set; } = new();
    public List<(string Label, string Value, DateTimeOffset At)> Levels { get; set; } = new();
    public string? Phase { get; set; }
    public decimal? Price { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset? CloseAt { get; set; }
    public string? ResultSub { get; set; }
}

/// <summary>A news or buzz card on the stage, with the time it stays up.</summary>
public sealed class InfoCard
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..10];
    /// <summary>"news" or "buzz".</summary>
    public string Kind { get; init; } = "news";
    public string Ticker { get; init; } = "";
    public string Source { get; init; } = "";
    public string When { get; init; } = "";
    public string Headline { get; init; } = "";
    public string? Tag { get; init; }
    public List<string> Bullets { get; set; } = new();
    /// <summary>The price when the card went up; the move is measured from it.</summary>
    public decimal? StartPrice { get; init; }
    public decimal? Move { get; set; }
    public int[]? Spark { get; init; }
    public int? BullPct { get; init; }
    public int Seconds { get; init; } = 20;
    public DateTimeOffset Until { get; set; }
}

/// <summary>One session of today's timetable with its real Eastern times.</summary>
public sealed record PlannedSession(ScheduledSession Session, DateTimeOffset Start, DateTimeOffset End, DateTimeOffset WrapUpAt)
{
    /// <summary>The day and session id: one run per session per day.</summary>
    public string Key => Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + Session.Id;
}

/// <summary>A headline the hub watches, to say later how the price took it.</summary>
public sealed class NewsWatch
{
    public string Ticker { get; init; } = "";
    public decimal? Price { get; init; }
    public DateTimeOffset At { get; init; }
    /// <summary>Set once the price's reaction has been called.</summary>
    public bool Reacted { get; set; }
}

/// <summary>A price level a trap can form at.</summary>
public sealed record TrapLevel(string Name, decimal Price);

/// <summary>A trap found on the minute bars: price poked through a level and closed back.</summary>
public sealed record TrapSignal(TrapKind Kind, TrapLevel Level, decimal Extreme, decimal Price, int FromIndex, int ToIndex, decimal VolumeX)
{
    /// <summary>True when the trap favours buyers (shorts were caught below a level).</summary>
    public bool Bullish => Kind is TrapKind.FailedBreakdown or TrapKind.StopRunLow or TrapKind.AbsorbBuy;
    public string Label => Kind switch
    {
        TrapKind.FailedBreakout => "Failed breakout",
        TrapKind.FailedBreakdown => "Failed breakdown",
        TrapKind.StopRunLow => "Stop run under the low",
        TrapKind.StopRunHigh => "Stop run over the high",
        TrapKind.AbsorbBuy => "Selling absorbed",
        TrapKind.AbsorbSell => "Buying absorbed",
        _ => Kind.ToString(),
    };
    public string Badge => "⚠ " + Label;
    public CommentKind CommentKind => Bullish ? CommentKind.FailedBreakdown : CommentKind.FailedBreakout;
    /// <summary>Same kind at the same level is the same sweep.</summary>
    public string Key => Kind + "@" + Level.Name;
}

/// <summary>Finds failed breakouts and breakdowns on the day's minute bars.</summary>
public static class TrapDetector
{
    /// <summary>
    /// Looks at the last few bars: one that poked past the day's high or low (or the previous close,
    /// or an extra level) and a close back on the other side, on volume above the day's median.
    /// Null when there is none.
    /// </summary>
    public static TrapSignal? Scan(IReadOnlyList<OhlcBar> bars, decimal? prevClose, IEnumerable<TrapLevel>? extra)
    {
        if (bars.Count < 20) return null;
        int n = bars.Count;
        var before = bars.Take(n - 5).ToList();
        var levels = new List<(TrapLevel Level, bool Above)>
        {
            (new TrapLevel("the day's high", before.Max(b => b.High)), true),
            (new TrapLevel("the day's low", before.Min(b => b.Low)), false),
        };
        if (prevClose is { } pc) { levels.Add((new TrapLevel("yesterday's close", pc), true)); levels.Add((new TrapLevel("yesterday's close", pc), false)); }
        foreach (var x in extra ?? []) levels.Add((x, x.Price >= bars[^1].Close));
        var vols = before.Select(b => b.Volume).Where(v => v > 0).OrderBy(v => v).ToList();
        var median = vols.Count == 0 ? 0 : vols[vols.Count / 2];
        var last = bars[^1];
        for (int i = n - 5; i < n - 1; i++)
        {
            var b = bars[i];
            foreach (var (level, above) in levels)
            {
                bool poked = above ? b.High > level.Price && last.Close < level.Price
                                   : b.Low < level.Price && last.Close > level.Price;
                if (!poked || median <= 0 || b.Volume < median * 1.5m) continue;
                var kind = above ? (level.Name == "the day's high" ? TrapKind.FailedBreakout : TrapKind.StopRunHigh)
                                 : (level.Name == "the day's low" ? TrapKind.FailedBreakdown : TrapKind.StopRunLow);
                return new TrapSignal(kind, level, above ? b.High : b.Low, last.Close, i, n - 1, Math.Round(b.Volume / median, 1));
            }
        }
        return null;
    }
}
