using JalteTo.Core.Files;

namespace JalteTo.Core.Historical;

/// <summary>
/// Pure math used by the correlation panel and the Prepare workflow. It is deterministic given the parsed CSVs and has no I/O and no UI dependencies.
///
/// - The volume-profile value area uses the *trailing trading days with prices* rather than a strictly closed calendar year. The anchors come from closed bars, never from a same-session snapshot.
/// - Correlation compares the ticker with the benchmark over one calendar year: the prior year, unless `year` is given.
/// </summary>
public static class HistoricalMath
{
    /// <summary>Trading sessions used for the value area.</summary>
    public const int ProfileDays = 7;

    /// <summary>Share of the total volume the value area has to hold.</summary>
    public const decimal ValueAreaPercent = 0.7m;

    /// <summary>
    /// Keeps bars from the most recent <paramref name="count"/> rows in the source order — the daily files are stored chronologically, so this is the latest N sessions with prices. Empty input yields empty output.
    /// </summary>
    public static IReadOnlyList<HistoricalDailyBar> Last(IReadOnlyList<HistoricalDailyBar> bars, int count)
    {
        // A count at or above the length returns the same list instance rather than a copy.
        if (bars.Count <= count) return bars;
        return bars.Skip(bars.Count - count).ToList();
    }

    /// <summary>
    /// Keeps every bar that falls on one of the most recent <paramref name="days"/> calendar days present in the input, in ascending time order. Empty input yields empty output.
    /// </summary>
    public static IReadOnlyList<OhlcBar> LastTradingSessions(IReadOnlyList<OhlcBar> bars, int days = ProfileDays)
    {
        if (bars.Count == 0) return bars;

        // Distinct dates are taken newest first, so gaps such as weekends are skipped and seven
        // means seven days with data, not seven calendar days.
        var recentDates = bars
            .Select(b => b.Time.Date)
            .Distinct()
            .OrderByDescending(d => d)
            .Take(days)
            .ToHashSet();
        return bars
            .Where(b => recentDates.Contains(b.Time.Date))
            .OrderBy(b => b.Time)
            .ToList();
    }

    /// <summary>Bars of the given calendar year (the prior calendar year by default).</summary>
    public static IReadOnlyList<HistoricalDailyBar> PriorCalendarYear(IReadOnlyList<HistoricalDailyBar> bars, int? year = null)
    {
        var targetYear = year ?? DateTime.Now.Year - 1;
        var start = new DateTime(targetYear, 1, 1);
        // The end bound compares Date.Date, so bars at any time on 31 December are kept.
        var end = new DateTime(targetYear, 12, 31);
        return bars.Where(b => b.Date.Date >= start && b.Date.Date <= end).ToList();
    }

    /// <summary>Volume profile of the trailing <see cref="ProfileDays"/> trading days. This overload takes raw daily bars and converts them to OHLCV bars so the same <see cref="ValueArea"/> code serves both kinds of input.</summary>
    public static SessionVolumeProfile? Profile(IReadOnlyList<HistoricalDailyBar> bars)
    {
        // The Unspecified kind makes the offset use the local zone, so Time.Date stays the file's
        // calendar date when sessions are grouped.
        var anchors = bars.Select(b => new OhlcBar(new DateTimeOffset(DateTime.SpecifyKind(b.Date, DateTimeKind.Unspecified)), b.Open, b.High, b.Low, b.Close, b.Volume)).ToList();
        return ValueArea(anchors);
    }

    /// <summary>70% value area: starting at the point of control, add the highest-volume remaining level above or below until at least 70% of the volume is accumulated.</summary>
    public static SessionVolumeProfile? ValueArea(IReadOnlyList<OhlcBar> bars)
    {
        var sessions = LastTradingSessions(bars);
        // The count is of bars, so daily input, with one bar per session, passes when it covers
        // all the trailing sessions; intraday input needs at least ten bars.
        if (sessions.Count < 10 && sessions.Select(b => b.Time.Date).Distinct().Count() < ProfileDays) return null; // too few bars to rank levels

        // Round closes to 2 decimals for the "level" and keep the raw volumes.
        var profile = new SortedDictionary<decimal, decimal>();
        var total = 0m;
        foreach (var bar in sessions)
        {
            var level = Math.Round(bar.Close, 2, MidpointRounding.AwayFromZero);
            profile.TryGetValue(level, out var current);
            profile[level] = current + bar.Volume;
            total += bar.Volume;
        }

        // A non-positive total would make the share at line 100 divide by zero or be meaningless.
        if (profile.Count == 0 || total <= 0) return null;

        // POC = price level holding the highest volume (the first such level in ascending order wins the tie).
        var poc = profile.First().Key;
        var pocVolume = profile.First().Value;
        foreach (var kvp in profile)
        {
            if (kvp.Value > pocVolume) { poc = kvp.Key; pocVolume = kvp.Value; }
        }

        // Expand from the POC level until at least 70% of the total volume is accumulated.
        var accumulated = pocVolume;
        var levelsInArea = new List<decimal> { poc };
        var nextUp = profile.Where(p => p.Key > poc).ToDictionary(p => p.Key, p => p.Value);
        var nextDown = profile.Where(p => p.Key < poc).ToDictionary(p => p.Key, p => p.Value);

        // The loop stops as soon as the share reaches 70% or both sides are used up; with 1000
        // total and a POC of 400, levels are added until accumulated reaches 700 or more.
        while (accumulated / total < ValueAreaPercent && (nextUp.Count > 0 || nextDown.Count > 0))
        {
            var nextUpVol = nextUp.Count == 0 ? 0m : nextUp.Max(p => p.Value);
            var nextDownVol = nextDown.Count == 0 ? 0m : nextDown.Max(p => p.Value);
            // Only zero-volume levels are left, so adding them could not raise the share and the
            // loop would otherwise keep taking them.
            if (nextUpVol == 0m && nextDownVol == 0m) break;
            // Ties go to the upper side, and within a side the lowest price among equal volumes
            // wins, so the result does not depend on dictionary order.
            if (nextUpVol >= nextDownVol)
            {
                var level = nextUp.Where(p => p.Value == nextUpVol).Min(p => p.Key);
                levelsInArea.Add(level);
                accumulated += nextUpVol;
                nextUp.Remove(level);
            }
            else
            {
                var level = nextDown.Where(p => p.Value == nextDownVol).Min(p => p.Key);
                levelsInArea.Add(level);
                accumulated += nextDownVol;
                nextDown.Remove(level);
            }
        }

        var vah = levelsInArea.Max();
        var val = levelsInArea.Min();
        // Clamp the expanded range so VAL/VAH never cross the session extrema.
        var sessionLow = sessions.Min(b => b.Close);
        var sessionHigh = sessions.Max(b => b.Close);
        if (val < sessionLow) val = sessionLow;
        if (vah > sessionHigh) vah = sessionHigh;

        return new SessionVolumeProfile(vah, val, poc);
    }

    /// <summary>
    /// Correlation of the ticker against the benchmark over the calendar year `year` (the prior year by default), on overlapping calendar days. Returns `null` when fewer than 30 days overlap or fewer than 20 observations remain.
    ///
    /// Pearson r and beta (covariance over benchmark variance) are computed on the changes between consecutive paired values; the third value is the annualized excess (mean ticker change − beta × mean benchmark change) × 252 × 100, followed by the number of observations and the year.
    /// </summary>
    public static HistoricalCorrelation? VsBenchmark(IReadOnlyList<HistoricalDailyBar> ticker, IReadOnlyList<HistoricalDailyBar> bench, int? year = null)
    {
        // The window year is fixed once and passed to both filters, so ticker and benchmark always
        // cover the same calendar year even if the clock crosses New Year between calls.
        var windowYear = year ?? DateTime.Now.Year - 1;
        ticker = PriorCalendarYear(ticker, windowYear);
        bench = PriorCalendarYear(bench, windowYear);
        var bench_returns = new Dictionary<DateTime, decimal>();
        foreach (var b in bench)
        {
            bench_returns[b.Date.Date] = b.ReturnClose;
        }

        var pairs = new List<(decimal TickerReturn, decimal BenchReturn)>();
        foreach (var t in ticker)
        {
            if (bench_returns.TryGetValue(t.Date.Date, out var benchReturn))
                pairs.Add((t.ReturnClose, benchReturn));
        }

        if (pairs.Count < 30) return null;

        // Changes between consecutive paired values; pairs whose previous value is zero are skipped.
        var tickerDaily = new List<double>();
        var benchDaily = new List<double>();
        for (var i = 1; i < pairs.Count; i++)
        {
            var prevT = (double)pairs[i - 1].TickerReturn;
            var prevB = (double)pairs[i - 1].BenchReturn;
            // A zero previous value would divide by zero; skipping it drops one observation, so
            // tickerDaily can end shorter than pairs minus one and must still reach 20.
            if (prevT == 0.0 || prevB == 0.0) continue;
            // These are ratios of consecutive ReturnClose values minus one; pairs are consecutive
            // in the ticker's order, so a day missing from the benchmark joins the two days around
            // the gap into one change.
            tickerDaily.Add((double)pairs[i].TickerReturn / prevT - 1.0);
            benchDaily.Add((double)pairs[i].BenchReturn / prevB - 1.0);
        }
        if (tickerDaily.Count < 20) return null;

        var pearson = Pearson(tickerDaily, benchDaily);
        // This holds the benchmark variance until line 176 turns it into beta; a zero variance
        // returns null here, before the division.
        var beta = Variance(benchDaily);
        if (pearson is null || beta is null or 0.0) return null;

        var cov = Covariance(tickerDaily, benchDaily);
        if (cov is null) return null;
        beta = cov / beta!.Value;
        var tBench = tickerDaily.Average();
        var bBench = benchDaily.Average();
        // Mean daily changes scale by 252 sessions and 100 for percent, e.g. a daily excess of
        // 0.0004 gives 0.0004 × 252 × 100 = 10.08.
        var annualizedReturn = (tBench - beta.Value * bBench) * 252.0 * 100.0;

        return new HistoricalCorrelation(pearson.Value, beta!.Value, annualizedReturn, tickerDaily.Count, windowYear);
    }

    public static double? Pearson(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var cov = Covariance(a, b);
        var sigmaA = Std(a);
        var sigmaB = Std(b);
        if (cov is null || sigmaA is null or 0.0 || sigmaB is null or 0.0) return null;
        return cov!.Value / (sigmaA.Value * sigmaB.Value);
    }

    private static double? Covariance(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        if (a.Count != b.Count || a.Count == 0) return null;
        var meanA = a.Average();
        var meanB = b.Average();
        var sum = 0.0;
        for (var i = 0; i < a.Count; i++)
            sum += (a[i] - meanA) * (b[i] - meanB);
        return sum / a.Count;
    }

    private static double? Variance(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return null;
        var m = values.Average();
        return values.Select(v => (v - m) * (v - m)).Average();
    }

    private static double? Std(IReadOnlyList<double> values)
    {
        var v = Variance(values);
        return v is null or < 0.0 ? null : Math.Sqrt(v.Value);
    }
}
