/*
 * Checks the swing tracker on synthetic hourly series. It covers a cube's run from L1 through
 * entry to a hit or a miss, saving and reloading the tracker state, the day clock for stocks and
 * crypto, and how a cube's condition sets group into steps. Climb gives 30 flat bars and then a
 * steady rise, so the breakout condition on top can fire once the rise starts.
 */
using JalteTo.Core.Files;
using JalteTo.Core.Swing;

namespace JalteTo.Core.Tests.Swing;

public class SwingTrackerTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>30 flat hours at 100, then a climb of 0.5 an hour: a breakout on hour 30.</summary>
    private static SwingSeries Climb(string symbol)
    {
        var bars = new List<OhlcBar>();
        for (int h = 0; h < 45; h++)
        {
            // From hour 30 the close rises 0.5 per bar: 100.5, 101, 101.5 and so on. Each low sits
            // 0.6 below its close.
            var c = h < 30 ? 100m : 100m + (h - 29) * 0.5m;
            bars.Add(new OhlcBar(T0.AddHours(h), c, c + 0.1m, c - 0.6m, c, 1000m));
        }
        return new SwingSeries(symbol, true, bars, Array.Empty<OhlcBar>());
    }

    private static SwingCube Cube() => new()
    {
        Id = "c1", Name = "Breakout", Active = true,
        Top = new SwingCondition { Id = "breakout_high", Tf = SwingTf.H1, N = 5 },
        Sets = new(),
        Bottom = new SwingCondition { Id = "above_sma", Tf = SwingTf.H1, N = 3 },
        TargetMode = SwingTargetMode.Pct, TargetPct = 2m, FailPct = 2m, WindowDays = 2, EvalDays = 3,
    };

    [Fact]
    public void A_cube_runs_from_L1_through_entry_to_a_hit_and_the_state_reloads()
    {
        var tracker = new SwingTracker(new SwingState());
        // One call over all 45 bars carries the run from start to hit.
        var events = tracker.Advance(new[] { Cube() }, new[] { Climb("SOL-USD") }, T0.AddHours(45));

        Assert.Equal(new[] { "start", "entry", "hit" }, events.Select(e => e.Kind));
        var run = Assert.Single(tracker.State.Runs);
        Assert.Equal(SwingStatus.Hit, run.Status);
        Assert.Equal(101m, run.Entry);
        // The target is 2% above the 101 entry, which is 103.02, and the recorded move rounds to
        // 2%.
        Assert.Equal(run.Entry * 1.02m, run.Target);
        Assert.Equal(2m, Math.Round(run.MovePct!.Value, 2));

        var dir = Directory.CreateTempSubdirectory().FullName;
        tracker.State.Save(dir);
        var back = Assert.Single(SwingState.Load(dir).Runs);
        Assert.Equal(SwingStatus.Hit, back.Status);
        Assert.Equal(new[] { "L1", "L3" }, back.Marks.Select(m => m.Level));
    }

    [Fact]
    public void A_fail_level_touched_on_the_way_down_is_a_miss()
    {
        var s = Climb("ETH-USD");
        var bars = s.H1.Take(33).ToList();
        // Entry is again 101, so the 2% fail level is 98.98. This bar's low of 97 goes through it,
        // and the run ends as a miss.
        bars.Add(new OhlcBar(T0.AddHours(33), 101.5m, 101.6m, 97m, 98m, 1000m));
        var tracker = new SwingTracker(new SwingState());

        tracker.Advance(new[] { Cube() }, new[] { new SwingSeries("ETH-USD", true, bars, Array.Empty<OhlcBar>()) }, T0.AddHours(40));

        Assert.Equal(SwingStatus.Miss, Assert.Single(tracker.State.Runs).Status);
    }

    [Theory]
    [InlineData(false, "2026-12-11T11:30:00-05:00", 1, "2026-12-14T11:30:00-05:00")] // Friday → Monday
    [InlineData(false, "2026-12-24T10:00:00-05:00", 1, "2026-12-28T10:00:00-05:00")] // Christmas Friday skipped
    [InlineData(true, "2026-12-11T11:30:00-05:00", 1, "2026-12-12T11:30:00-05:00")]  // crypto: Saturday
    public void SwingClock_counts_sessions_for_stocks_and_calendar_days_for_crypto(bool crypto, string from, int days, string expected)
    {
        // Stocks move forward by sessions, skipping weekends and closed days, while crypto adds
        // calendar days.
        Assert.Equal(DateTimeOffset.Parse(expected), SwingClock.AddDays(DateTimeOffset.Parse(from), days, crypto));
    }

    [Fact]
    public void Steps_group_or_linked_sets_and_skip_empty_ones()
    {
        SwingSet Set(int n) => new() { Conditions = Enumerable.Range(0, n).Select(_ => SwingCatalog.Create("rsi_below")).ToList() };
        // Two links join three sets: set 0 to set 1 by "or", and set 1 to set 2 by "next". The
        // empty set 1 is skipped, so the result is steps {0} and {2}. With "or","or", sets 0 and 2
        // fold into one step.
        var cube = new SwingCube { Sets = new() { Set(1), Set(0), Set(2) }, Links = new() { "or", "next" } };

        Assert.Equal(new[] { new[] { 0 }, new[] { 2 } }, cube.Steps().Select(s => s.ToArray()));
        cube.Links = new() { "or", "or" };
        Assert.Equal(new[] { new[] { 0, 2 } }, cube.Steps().Select(s => s.ToArray()));
    }
}
