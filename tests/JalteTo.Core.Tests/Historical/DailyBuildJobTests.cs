/*
 * Runs the daily build on a root holding 300 local daily bars. It then confirms that the snapshot
 * loader reads the build's output and that the daily prepare schedule goes from due to not due.
 */
using System.Globalization;
using System.Text;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;

namespace JalteTo.Core.Tests.Historical;

public class DailyBuildJobTests
{
    [Fact]
    public void The_daily_build_writes_what_the_card_reads_and_clears_the_daily_chip()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Historical"));
        File.WriteAllText(Path.Combine(root, "Historical", WatchlistFile.FileName), "ticker\nAAA\n");
        var dir = Path.Combine(root, "AAA", "data", "20260105");
        Directory.CreateDirectory(dir);
        var csv = new StringBuilder("Date,Open,High,Low,Close,Volume\n");
        // The last row, i = 299, is 27 October 2025 with close 50 + 299 mod 3 = 52, which is what
        // DailyClose must report.
        for (var i = 0; i < 300; i++)
            csv.Append(CultureInfo.InvariantCulture, $"{new DateTime(2025, 1, 1).AddDays(i):yyyy-MM-dd},{50 + i % 5},{52 + i % 7},{48},{50 + i % 3},1000\n");
        File.WriteAllText(Path.Combine(dir, "historical_data.csv"), csv.ToString());
        // The schedule is checked in Eastern market time against the machine's local zone.
        var eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
        Assert.True(PrepareSchedule.Check(root, PrepareKind.Daily, ["AAA"], DateTimeOffset.Now, eastern, TimeZoneInfo.Local).Due);

        // The stub answers 404 to everything. With the C source set to local, the build still
        // succeeds from the CSV alone.
        var result = DailyBuildJob.RunAsync(root, "C=local", "", new HttpClient(new StubHandler(System.Net.HttpStatusCode.NotFound, ""))).GetAwaiter().GetResult();

        Assert.Equal((1, 1, 0), (result.Tickers, result.Wrote, result.Failed));
        var snap = TickerSnapshotLoader.Load(root, "AAA");
        Assert.Equal((52m, new DateOnly(2025, 10, 27)), (snap.DailyClose!.Value, snap.DailyCloseDate!.Value));
        Assert.NotNull(snap.Sma200);
        Assert.NotNull(snap.Rsi);
        Assert.NotNull(snap.FreqS1);
        // The run just made leaves a run log, and the check now treats that log as done.
        Assert.False(PrepareSchedule.Check(root, PrepareKind.Daily, ["AAA"], DateTimeOffset.Now, eastern, TimeZoneInfo.Local).Due);
    }
}
