/*
 * Exercises convergence cubes and their tracker for one ticker, stepped minute by minute through a
 * test cube with a top face, a bottom face and a set that needs two of its three faces. The tests
 * follow one run to a hit and another to expiry, check how links group sets into steps, round-trip
 * the book through disk, and check the demo data.
 */
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class ConvergenceTrackerTests
{
    private static readonly DateOnly Day = new(2026, 3, 10);
    private static readonly DateTimeOffset T0 = new(2026, 3, 10, 14, 0, 0, TimeSpan.Zero); // 10:00 ET
    /// <summary>
    /// 20:00 UTC is the session close handed to every Step call.
    /// </summary>
    private static readonly DateTimeOffset Close = new(2026, 3, 10, 20, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// In the tests below, the top signal gives L1, two of the set's three faces give L2 and the
    /// bottom signal gives L3. The run aims up by 1%, fails at 0.5% against it, and has a 30-minute
    /// window.
    /// </summary>
    private static ConvergenceBook Book() => new()
    {
        Cubes =
        {
            new ConvergenceCube
            {
                Id = "c1", Name = "Test", Active = true, Top = "bb_bull", Bottom = "wc_above",
                Sets = { new ConvergenceSet { Required = 2, Faces = { ["FRONT"] = "en_bull", ["RIGHT"] = "vah_flip", ["BACK"] = "vl_near" } } },
                WindowMinutes = 30, Direction = ConvergenceDirection.Up, ExpectedPct = 1m, FailPct = 0.5m, EvalMinutes = 30,
            },
        },
    };

    /// <summary>
    /// Feeds one ticker with the given price and active signals at T0 plus the given minutes. Day,
    /// true and Close are passed unchanged on every call.
    /// </summary>
    private static IReadOnlyList<ConvergenceEvent> Tick(ConvergenceTracker tr, ConvergenceBook book, int minute, decimal price, params string[] on) =>
        tr.Step(book, [("ABC", price, (IReadOnlySet<string>)new HashSet<string>(on))], T0.AddMinutes(minute), Day, true, Close);

    [Fact]
    public void A_cube_steps_through_L1_L2_L3_and_hits_its_fixed_target()
    {
        var book = Book();
        var tr = new ConvergenceTracker();

        // An entry price of 100 gives target 100 × 1.01 = 101 and fail 100 × 0.995 = 99.5. The
        // 101.2 tick at minute 10 reaches the target.
        var kinds = new[]
        {
            Tick(tr, book, 0, 100m, "bb_bull"),
            Tick(tr, book, 2, 100.5m, "en_bull", "vl_near"),
            Tick(tr, book, 4, 100m, "wc_above"),
            Tick(tr, book, 10, 101.2m),
        }.Select(evs => string.Join(",", evs.Select(e => e.Kind)));

        Assert.Equal(["l1", "l2", "pin", "hit"], kinds);
        var run = Assert.Single(tr.Runs);
        Assert.Equal(ConvergenceStatus.Hit, run.Status);
        Assert.Equal(101m, run.Target);
        Assert.Equal(99.5m, run.FailPrice);
        // Each level reached leaves a mark, and the L2 mark lists the two faces that met it.
        Assert.Equal(["L1", "L2·1", "L3"], run.Marks.Select(m => m.Level));
        Assert.Equal(["en_bull", "vl_near"], run.Marks[1].Met);
    }

    [Fact]
    public void A_run_that_misses_L3_inside_the_window_expires_and_keeps_its_marks()
    {
        var book = Book();
        var tr = new ConvergenceTracker();
        Tick(tr, book, 0, 100m, "bb_bull");

        // Minute 31 is past the 30-minute window that opened at minute 0, so the late bottom
        // signal yields only an exp event.
        var events = Tick(tr, book, 31, 100m, "wc_above");

        Assert.Equal("exp", Assert.Single(events).Kind);
        var run = Assert.Single(tr.Runs);
        Assert.Equal(ConvergenceStatus.Expired, run.Status);
        Assert.Equal("L1", Assert.Single(run.Marks).Level);
    }

    /// <summary>
    /// An "or" link puts the next set in the same step, while "next", an unknown word or no link
    /// starts a new step. Links beyond the last set are ignored.
    /// </summary>
    [Theory]
    [InlineData(3, "next,or", "0|1,2")]
    [InlineData(3, "or,or", "0,1,2")]
    [InlineData(3, "", "0|1|2")]
    [InlineData(2, "bogus,or,or", "0|1")]
    public void Links_group_sets_into_steps(int sets, string links, string steps)
    {
        var cube = new ConvergenceCube
        {
            Sets = Enumerable.Range(0, sets).Select(_ => new ConvergenceSet()).ToList(),
            Links = links.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
        };

        Assert.Equal(steps, string.Join("|", cube.Steps().Select(g => string.Join(",", g))));
    }

    [Fact]
    public void The_book_survives_a_save_and_load_round_trip()
    {
        // A fresh GUID folder keeps runs apart, and finally deletes it even when an assertion
        // fails.
        var root = Path.Combine(Path.GetTempPath(), "jt-conv-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Loading a folder that does not exist yields an empty book.
            Assert.Empty(ConvergenceBook.Load(root).Cubes);
            var book = ConvergenceBook.Demo();
            book.StopEt = "14:00";
            book.Cubes[0].Cycle = CycleFilter.MinScore;
            book.Save(root);

            var back = ConvergenceBook.Load(root);

            var cube = Assert.Single(back.Cubes);
            Assert.Equal(new TimeOnly(14, 0), back.Stop);
            Assert.Equal(CycleFilter.MinScore, cube.Cycle);
            Assert.Equal("0|1,2", string.Join("|", cube.Steps().Select(g => string.Join(",", g))));
            // Face lookup ignores case.
            Assert.Equal("vah_flip", cube.Sets[0].Face("back"));
            Assert.True(cube.IsReady);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void The_demo_tells_six_stories_and_keeps_the_live_pin_inside_its_band()
    {
        var now = new DateTimeOffset(2026, 3, 10, 16, 0, 0, TimeSpan.Zero);

        // An empty price map is passed, and the demo still builds six runs and six bar series.
        var demo = DemoConvergence.Build(["AAA"], new Dictionary<string, decimal>(), now);

        Assert.Equal(6, demo.Tracker.Runs.Count);
        Assert.Equal(6, demo.Bars.Count);
        var pin = Assert.Single(demo.Tracker.Runs, r => r.Status == ConvergenceStatus.Pin);
        // Every bar from the pin run's trigger onward must close between its fail price and its
        // target.
        Assert.All(demo.Bars[pin.Ticker].Where(b => b.Time >= pin.TriggerAt),
            b => Assert.InRange(b.Close, pin.FailPrice!.Value, pin.Target!.Value));
    }
}
