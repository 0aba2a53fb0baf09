/*
 * Builds a day's data folder on disk and checks how the daily report loads setup hits and cube
 * runs, settles those still open from closing prices, and renders an HTML page and a CSV file.
 * MadeDay writes the cube definitions plus the setup and convergence session files for the fixed
 * day, and each test passes its own setup rows. The closing-price dictionary given to Load is what
 * settles the open rows.
 */
using JalteTo.Core.Market;
using JalteTo.Core.Reports;

namespace JalteTo.Core.Tests.Reports;

public class DailyReportTests
{
    private static readonly DateOnly Day = new(2026, 12, 9);

    /// <summary>
    /// The angle brackets in the cube name are what the rendering test expects to be escaped. Of
    /// the two runs, one is a hit on a lowercase ticker and the other is still pinned with a fail
    /// price of 49.
    /// </summary>
    private static string MadeDay(string setupRows)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "convergence.json"),
            """{ "cubes": [ { "id": "cb1", "name": "Bull <stack>", "glyph": "▲", "direction": "up" } ] }""");
        File.WriteAllText(Path.Combine(dir, "setups_session_20261209.json"), setupRows);
        File.WriteAllText(Path.Combine(dir, "convergence_session_20261209.json"), """
            { "runs": [
              { "ticker": "amd", "cubeId": "cb1", "status": "hit", "movePct": 0.8, "triggerPrice": 120, "target": 121,
                "l1At": "2026-12-09T10:00:00-05:00", "triggerAt": "2026-12-09T10:20:00-05:00", "resultAt": "2026-12-09T11:00:00-05:00" },
              { "ticker": "META", "cubeId": "cb1", "status": "pin", "triggerPrice": 50, "target": 51, "failPrice": 49,
                "l1At": "2026-12-09T13:00:00-05:00", "triggerAt": "2026-12-09T13:00:20-05:00" }
            ] }
            """);
        return dir;
    }

    /// <summary>
    /// Builds one setup JSON object by concatenation, with trigger 100 and expected move 1%. The
    /// fail price is 99 for up and 101 for down, and realizedPct is written only when given.
    /// </summary>
    private static string Row(string name, string ticker, string direction, string status, decimal? realized = null) =>
        "{ \"setupName\": \"" + name + "\", \"setupId\": \"s1\", \"ticker\": \"" + ticker + "\", \"direction\": \"" + direction +
        "\", \"expectedMovePct\": 1, \"evaluationPeriod\": \"hour1\", \"status\": \"" + status + "\", \"triggerPrice\": 100, " +
        "\"failPrice\": " + (direction == "down" ? "101" : "99") + ", " + (realized is { } r ? "\"realizedPct\": " + r + ", " : "") +
        "\"triggeredAt\": \"2026-12-09T10:05:00-05:00\" }";

    [Fact]
    public void A_made_day_renders_its_setups_and_cube_runs_into_the_saved_page()
    {
        var dir = MadeDay("[" + Row("Gap & Go", "NVDA", "up", "hit", 1.2m) + "," + Row("Gap & Go", "TSLA", "up", "pin") + "]");

        // META closes at 48.5, below its pinned run's fail price of 49, so that run settles as a
        // miss. TSLA at 101.5 settles the pinned up setup.
        var report = DailyReport.Load(dir, Day, new Dictionary<string, decimal> { ["TSLA"] = 101.5m, ["META"] = 48.5m });
        var path = report.Save(dir, DailyReport.Trend(dir));
        var html = File.ReadAllText(path);

        Assert.Equal(DailyReport.HtmlPath(dir, Day), path);
        Assert.True(File.Exists(DailyReport.CsvPath(dir, Day)));
        Assert.Contains("Gap &amp; Go", html);
        Assert.Contains("NVDA", html);
        Assert.Contains("TSLA", html);
        Assert.Contains("Bull &lt;stack&gt;", html);
        Assert.Contains("AMD", html);
        Assert.DoesNotContain("<stack>", html);
        // The lowercase amd run keeps its hit, and the pinned META run becomes a miss from its
        // close.
        Assert.Equal(new[] { "hit", "miss" }, report.Runs.Select(r => r.Status));
    }

    [Theory]
    [InlineData("up", 101.5, "hit")]    // +1.5% against a 1% target
    [InlineData("up", 100.5, "exp")]    // the right way, short of the target
    [InlineData("up", 98.5, "miss")]    // at or below the fail price
    [InlineData("down", 98.5, "hit")]   // a down setup gains as the price falls
    [InlineData("down", 101.5, "miss")]
    public void An_open_setup_is_settled_on_the_closing_price(string direction, decimal close, string expected)
    {
        var dir = MadeDay("[" + Row("Fade", "QQQ", direction, "pin") + "]");

        // Each row supplies only QQQ's close against trigger 100, with fail 99 for up or 101 for
        // down. ClosedOut is expected to be set on every settled row.
        var row = Assert.Single(DailyReport.Load(dir, Day, new Dictionary<string, decimal> { ["QQQ"] = close }).Setups);

        Assert.Equal((expected, true), (row.Status, row.ClosedOut));
    }

    [Fact]
    public void An_unreadable_session_file_leaves_that_section_empty()
    {
        // Only the setup file is broken. The cube and convergence files are intact, so the runs
        // still load and render.
        var dir = MadeDay("{ not json");

        var report = DailyReport.Load(dir, Day);

        Assert.Empty(report.Setups);
        Assert.Equal(2, report.Runs.Count);
        // An empty trend list is enough for rendering.
        Assert.Contains("AMD", report.RenderHtml(Array.Empty<ReportDaySummary>()));
    }
    [Fact]
    public void A_stopped_setup_and_a_pinned_run_saved_by_the_engine_read_back_as_a_miss_and_an_open_run()
    {
        var dir = MadeDay("[]");
        // The stopped-out miss is round-tripped through the engine's record type and the session
        // log, and a pinned run is written through the convergence session writer. Both writes
        // replace the files MadeDay created.
        var miss = SetupHit.Restore(new SetupHitRecord
        {
            SetupId = "s1", SetupName = "Fade", Ticker = "QQQ", TriggerPrice = 100m, Status = "miss", StoppedOut = true,
            TriggeredAt = new DateTimeOffset(2026, 12, 9, 10, 5, 0, TimeSpan.FromHours(-5)),
            Deadline = new DateTimeOffset(2026, 12, 9, 11, 5, 0, TimeSpan.FromHours(-5)),
            ResolvedAt = new DateTimeOffset(2026, 12, 9, 10, 30, 0, TimeSpan.FromHours(-5)),
        });
        SetupSessionLog.Save(dir, Day, [miss.ToRecord()]);
        ConvergenceSession.Write(dir, Day, new ConvergenceSession { Runs = { new ConvergenceRunRecord { Ticker = "META", CubeId = "cb1", Status = ConvergenceStatus.Pin } } });

        var report = DailyReport.Load(dir, Day);

        Assert.Equal("miss", Assert.Single(report.Setups).Status);
        // With no closing prices the pinned run stays open, while the miss counts as settled.
        Assert.Equal((0, 1), (report.OpenSetups, report.OpenRuns));
    }
}
