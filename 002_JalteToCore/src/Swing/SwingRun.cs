using System.Text.Json.Serialization;

namespace JalteTo.Core.Swing;

/// <summary>One mark on a run's ladder: "L1", "L2·n" or "L3", when and at what price, and the
/// conditions that were met there.</summary>
public sealed class SwingMark
{
    public string Level { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public decimal Price { get; set; }
    public List<string> Met { get; set; } = new();
}

/// <summary>
/// One symbol's walk through one cube: L1 fired, L2 steps building, then (after the L3 entry) a
/// pinned trade scored against its target and fail level until a result. Saved in
/// swing_runs.json through <see cref="SwingState"/>.
/// </summary>
public sealed class SwingRun
{
    /// <summary>cubeId|symbol|L1 ticks: unique per run.</summary>
    public string Key { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string CubeId { get; set; } = "";
    public string CubeName { get; set; } = "";
    public bool IsCrypto { get; set; }
    public SwingDirection Direction { get; set; }
    public SwingPhase Phase { get; set; }
    public SwingStatus Status { get; set; }
    /// <summary>The L2 step being built, from 0.</summary>
    public int Step { get; set; }
    public DateTimeOffset? L1At { get; set; }
    /// <summary>The end of the L1 → L3 window.</summary>
    public DateTimeOffset? WindowEnd { get; set; }
    public DateTimeOffset? EntryAt { get; set; }
    public decimal? Entry { get; set; }
    public decimal? Target { get; set; }
    /// <summary>The fail level now in force (a trailing stop moves it).</summary>
    public decimal? Fail { get; set; }
    /// <summary>The fail level set at entry.</summary>
    public decimal? FailStart { get; set; }
    public decimal? Atr { get; set; }
    /// <summary>The end of the scoring window after entry.</summary>
    public DateTimeOffset? Deadline { get; set; }
    public decimal? Last { get; set; }
    public DateTimeOffset? LastAt { get; set; }
    public DateTimeOffset? ResultAt { get; set; }
    /// <summary>Price change from entry to the result, in percent (not signed by direction).</summary>
    public decimal? MovePct { get; set; }
    public decimal? BestPct { get; set; }
    public decimal? WorstPct { get; set; }
    public int BestSetHits { get; set; }
    public int NeedHits { get; set; }
    /// <summary>The window's (or, once pinned, the scoring's) length in days or sessions.</summary>
    public int DayCount { get; set; }
    public string? Note { get; set; }
    /// <summary>Found while catching up on history rather than live.</summary>
    public bool Backfilled { get; set; }
    /// <summary>Accumulate mode: the condition labels seen so far, per set index.</summary>
    public Dictionary<int, List<string>> Seen { get; set; } = new();
    public List<SwingMark> Marks { get; set; } = new();

    /// <summary>Still building (Wait) or pinned (Pin).</summary>
    [JsonIgnore] public bool IsOpen => Status is SwingStatus.Wait or SwingStatus.Pin;

    /// <summary>A scored result: HIT, MISS or EXP.</summary>
    [JsonIgnore] public bool IsResult => Status is SwingStatus.Hit or SwingStatus.Miss or SwingStatus.TimedOut;

    /// <summary>Which day (session for stocks) of its current window the run is in, from 1.</summary>
    public int DayNumber(DateTimeOffset now) =>
        (Status == SwingStatus.Wait ? L1At : EntryAt ?? L1At) is { } start
            ? SwingClock.DayNumber(start, ResultAt is { } end && end < now ? end : now, IsCrypto)
            : 1;

    /// <summary>Time until the window (waiting) or the deadline (pinned) ends; null once closed.</summary>
    public TimeSpan? TimeLeft(DateTimeOffset now) => Status switch
    {
        SwingStatus.Wait => WindowEnd - now,
        SwingStatus.Pin => Deadline - now,
        _ => null,
    };
}
