/*
 * Checks that SessionReport.Load reads one row per session folder in a date range. A row counts
 * hits, misses and slider kinds from events.csv, and takes times and line counts from session.json
 * when one is present. Test sessions, missing folders and broken JSON are also covered.
 */
using JalteTo.Core.Commentary;

namespace JalteTo.Core.Tests.Commentary;

public sealed class SessionReportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("comm").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A session folder holds an optional session.json, written by SessionStats.Save, and an
    /// events.csv with a header row.
    /// </summary>
    private string Session(string folder, SessionStats? stats, params string[] events)
    {
        var dir = Path.Combine(_root, folder);
        Directory.CreateDirectory(dir);
        stats?.Save(dir);
        File.WriteAllLines(Path.Combine(dir, "events.csv"),
            ["date,rec,clock,ticker,kind,name,price,move,note", .. events]);
        return dir;
    }

    [Fact]
    public void A_session_folder_gives_its_report_row_and_totals()
    {
        var start = new DateTimeOffset(2026, 3, 10, 9, 30, 0, TimeSpan.FromHours(-4));
        Session("20260310_0930_opening-bell",
            new SessionStats { Kind = "scheduled", Name = "Opening Bell", Start = start, End = start.AddHours(1), LinesMax = 30, LinesRiley = 10, VoiceErrors = 1 },
            "2026-03-10,0,09:41:00,NVDA,SetupHit,VWAP Push,130,0.6,",
            "2026-03-10,0,09:50:00,AMD,SetupHit,Gap Fill,160,-1.2,",
            "2026-03-10,0,09:55:00,TSLA,SetupMiss,Gap Fill,250,,",
            "2026-03-10,0,10:01:00,TSLA,Recap,slider: Scoreboard,,,",
            "2026-03-10,0,10:02:00,NVDA,Trap,Failed breakout,,,");

        // SetupHit rows count as hits (2) and SetupMiss as misses (1), so the hit rate is 100*2/3.
        // The Trap row counts as neither. The best move of -1.2 wins over 0.6, so its size counts,
        // not its sign.
        var rows = SessionReport.Load(_root, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11), includeTests: false, scheduledOnly: true);

        var r = Assert.Single(rows);
        Assert.Equal(("Opening Bell", "scheduled", 2, 1), (r.Name, r.Kind, r.Hits, r.Misses));
        Assert.Equal(100.0 * 2 / 3, r.HitRate);
        Assert.Equal(-1.2m, r.BestMove);
        Assert.Equal("AMD Gap Fill", r.BestWhat);
        // The Recap row named "slider: Scoreboard" is counted under "Scoreboard".
        Assert.Equal(1, r.SliderKinds["Scoreboard"]);
        // Lines is 40, from LinesMax 30 plus LinesRiley 10.
        Assert.Equal((40, 1), (r.Lines, r.Errors));
        Assert.Equal(TimeSpan.FromHours(1), SessionReport.Totals(rows).Length);
    }

    [Fact]
    public void Without_session_json_the_end_comes_from_the_last_event_and_tests_are_left_out()
    {
        // Without session.json, the length runs from the folder's 15:00 to the last event at
        // 15:45, so 45 minutes.
        Session("20260310_1500", null, "2026-03-10,0,15:45:00,NVDA,SetupPin,VWAP Push,130,,");
        // The folder ending in "_test" must be left out, since includeTests is false.
        Session("20260310_1100_test", null, "2026-03-10,0,11:05:00,NVDA,SetupPin,VWAP Push,130,,");

        var rows = SessionReport.Load(_root, new DateTime(2026, 3, 10), new DateTime(2026, 3, 11), includeTests: false, scheduledOnly: false);

        var r = Assert.Single(rows);
        Assert.Equal(("manual", "Commentary", 1), (r.Kind, r.Name, r.Fired));
        Assert.Equal(TimeSpan.FromMinutes(45), r.Length);
        Assert.Null(r.Lines);
    }

    [Fact]
    public void A_missing_folder_or_an_unreadable_session_json_reads_as_nothing()
    {
        Assert.Empty(SessionReport.Load(Path.Combine(_root, "none"), DateTime.MinValue, DateTime.MaxValue, true, false));
        var dir = Session("20260310_0930", null);
        // A broken session.json still gives a row, with Stats null and the default "manual" kind.
        File.WriteAllText(Path.Combine(dir, "session.json"), "{ not json");
        var r = Assert.Single(SessionReport.Load(_root, DateTime.MinValue, DateTime.MaxValue, true, false));
        Assert.Null(r.Stats);
        Assert.Equal("manual", r.Kind);
    }
}
