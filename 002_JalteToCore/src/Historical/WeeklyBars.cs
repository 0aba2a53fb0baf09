/*
 * Groups daily bars into weeks ending on Friday and scans recent weekly bars for engulfing
 * patterns. ToWeekFriday sorts the bars by date and keys each to the Friday on or after its day
 * using WeekEndingFriday. It then builds one bar per week from the first open, the extreme high
 * and low, the last close and adjusted close, and the summed volume. Engulf reads its input in
 * list order, so it should get that date-ordered output.
 */
namespace JalteTo.Core.Historical;

public static class WeeklyBars
{
    public static IReadOnlyList<HistoricalDailyBar> ToWeekFriday(IReadOnlyList<HistoricalDailyBar> daily)
    {
        var buckets = new SortedDictionary<DateTime, List<HistoricalDailyBar>>();
        foreach (var bar in daily.OrderBy(b => b.Date))
        {
            var d = bar.Date.Date;
            var week = WeekEndingFriday(d);
            if (!buckets.TryGetValue(week, out var list))
                buckets[week] = list = new List<HistoricalDailyBar>();
            list.Add(bar);
        }

        var weekly = new List<HistoricalDailyBar>();
        foreach (var (week, bars) in buckets)
        {
            if (bars.Count == 0) continue;
            weekly.Add(new HistoricalDailyBar(
                week,
                bars[0].Open,
                bars.Max(b => b.High),
                bars.Min(b => b.Low),
                bars[^1].Close,
                bars.Sum(b => b.Volume),
                bars[^1].AdjClose));
        }

        return weekly;
    }

    public static (bool Bullish, bool Bearish) Engulf(IReadOnlyList<HistoricalDailyBar> weekly)
    {
        if (weekly.Count < 2) return (false, false);
        // Only the last five weeks are examined, giving up to four adjacent pairs. A pattern found
        // in any pair keeps its flag set.
        var last = weekly.Count > 5 ? weekly.Skip(weekly.Count - 5).ToList() : weekly.ToList();
        var engulfBull = false;
        var engulfBear = false;
        for (var i = 1; i < last.Count; i++)
        {
            var cur = last[i];
            var prev = last[i - 1];
            // Bullish: a down week followed by an up week whose body spans the previous body, on
            // higher volume. The bearish test mirrors it.
            if (cur.Open < prev.Close && cur.Close > prev.Open && cur.Volume > prev.Volume
                && prev.Close < prev.Open && cur.Close > cur.Open)
                engulfBull = true;
            if (cur.Open > prev.Close && cur.Close < prev.Open && cur.Volume > prev.Volume
                && prev.Close > prev.Open && cur.Close < cur.Open)
                engulfBear = true;
        }

        return (engulfBull, engulfBear);
    }

    public static DateTime WeekEndingFriday(DateTime day)
    {
        var d = day.Date;
        // Example: Saturday gives (5 - 6 + 7) % 7 = 6, which maps to the next Friday. Friday
        // itself gives 0.
        var diff = ((int)DayOfWeek.Friday - (int)d.DayOfWeek + 7) % 7;
        return d.AddDays(diff);
    }
}
