/*
 * Checks PrepareSchedule.Check against a fixed Wednesday evening. Each case writes a run log with
 * chosen contents and modification time, then compares whether a run is due and how many watchlist
 * tickers the log does not cover.
 */
using JalteTo.Core.Historical;

namespace JalteTo.Core.Tests.Historical;

public class PrepareScheduleTests
{
    private static readonly TimeZoneInfo Et = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    // Wednesday 4 March 2026, 18:00 Eastern (EST, UTC-5): today's close has passed.
    private static readonly DateTimeOffset Now = new(2026, 3, 4, 18, 0, 0, TimeSpan.FromHours(-5));

    /// <summary>
    /// With no log, both tickers are unran. A 17:00 daily log for both is current, while a 15:00
    /// one is due. Logging only "aaa" leaves BBB unran, so names match regardless of case and any
    /// gap makes the run due. A history log from Monday 2 March is current, while one from Friday
    /// 27 February is due.
    /// </summary>
    [Theory]
    [InlineData(PrepareKind.Daily, null, "", true, 2)]
    [InlineData(PrepareKind.Daily, "2026-03-04T17:00", "AAA,BBB", false, 0)]
    [InlineData(PrepareKind.Daily, "2026-03-04T15:00", "AAA,BBB", true, 0)]
    [InlineData(PrepareKind.Daily, "2026-03-04T17:00", "aaa", true, 1)]
    [InlineData(PrepareKind.History, "2026-03-02T01:00", "AAA,BBB", false, 0)]
    [InlineData(PrepareKind.History, "2026-02-27T20:00", "AAA,BBB", true, 0)]
    public void Check_says_what_is_due_for_a_made_week(PrepareKind kind, string? ranEt, string logged, bool due, int unran)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The log goes under Historical/data/<run date>, lists each ticker as ok, and has its
        // last-write time set to the run moment, because that time is what the check reads.
        if (ranEt is not null)
        {
            var ran = new DateTimeOffset(DateTime.Parse(ranEt), TimeSpan.FromHours(-5));
            var dir = Path.Combine(root, "Historical", "data", ran.ToString("yyyyMMdd"));
            Directory.CreateDirectory(dir);
            var log = Path.Combine(dir, PrepareSchedule.RunFileName(kind));
            File.WriteAllLines(log, ["ticker,status", .. logged.Split(',').Select(t => t + ",ok")]);
            File.SetLastWriteTimeUtc(log, ran.UtcDateTime);
        }

        var check = PrepareSchedule.Check(root, kind, ["AAA", "BBB"], Now, Et, Et);

        Assert.Equal((due, unran), (check.Due, check.UnranCount));
    }
}
