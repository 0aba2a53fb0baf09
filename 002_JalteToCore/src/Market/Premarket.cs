using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// Premarket, plainly: 04:00–09:30 ET on a trading day, and the tape inside it summarized the way the
/// chart reads. Pure functions — minute bars in, snapshot out — so the watcher's polling and the
/// daemon's "before the open" answer agree, and a test pins them. Honest about extended-hours data:
/// premarket prints are thin and gap ticks are real, so the snapshot carries the last trade's age and
/// views shout that early prints are context, not entries.
/// </summary>
public static class Premarket
{
    /// <summary>
    /// Start is inclusive and End is exclusive, so a bar stamped 9:30 belongs to the regular
    /// session.
    /// </summary>
    public static readonly TimeSpan Start = TimeSpan.FromHours(4);
    public static readonly TimeSpan End = new(9, 30, 0);                      // the open itself

    /// <summary>Inside the premarket window on a trading day (Eastern clock).</summary>
    public static bool IsPremarket(DateTimeOffset easternNow) =>
        MarketCalendar.IsTradingDay(easternNow) && easternNow.TimeOfDay >= Start && easternNow.TimeOfDay < End;

    /// <summary>Pre-open minute bars (Eastern, 04:00–09:30) for one session date, ordered oldest first.</summary>
    public static List<OhlcBar> Filter(IEnumerable<OhlcBar> bars, DateOnly day)
    {
        // The day test uses the Eastern date, so a bar just after midnight UTC still counts toward
        // the correct Eastern session.
        return bars.Where(b =>
            {
                var eastern = TimeZoneInfo.ConvertTime(b.Time, Display.MarketClock.Eastern);
                return DateOnly.FromDateTime(eastern.DateTime) == day
                    && eastern.TimeOfDay >= Start && eastern.TimeOfDay < End;
            })
            .OrderBy(b => b.Time).ToList();
    }

    /// <summary>One ticker's premarket snapshot from its minute bars (null when there are none). Callers
    /// pass bars already cut to today's premarket; volume and the range cover exactly those bars.</summary>
    public static PremarketSnapshot? Summarize(string ticker, IReadOnlyList<OhlcBar> bars, decimal? prevClose, string source)
    {
        // Empty input yields null rather than a snapshot with zeroed prices.
        if (bars.Count == 0) return null;
        // Assumes bars are oldest first, as Filter returns them; the last element supplies Last
        // and LastAt.
        var last = bars[^1];
        // Adding 59 seconds puts LastAt at the end of the final minute bar, so a 9:14 bar reads as
        // 9:14:59.
        return new PremarketSnapshot(ticker, last.Close, last.Time.AddSeconds(59), prevClose,
            bars.Max(b => b.High), bars.Min(b => b.Low), bars.Sum(b => b.Volume), bars.Count, source);
    }
}

/// <param name="Last">Most recent premarket trade inside the window.</param>
/// <param name="LastAt">Bar time + 59 s — matches the chart's right-edge tick, so the value and the chart agree.</param>
/// <param name="PrevClose">The last regular close (null when the source has not given one yet).</param>
/// <param name="Bars">How many minute bars carry the numbers.</param>
/// <param name="Source">yahoo · live · file.</param>
public sealed record PremarketSnapshot(
    string Ticker, decimal Last, DateTimeOffset LastAt, decimal? PrevClose,
    decimal High, decimal Low, decimal Volume, int Bars, string Source)
{
    /// <summary>Move versus the previous close; null without a prior close.</summary>
    public decimal? ChangePct => PrevClose is > 0m ? Math.Round((Last - PrevClose.Value) / PrevClose.Value * 100m, 2) : null;

    /// <summary>
    /// A missing open, or a previous close of zero or below, gives null instead of dividing by
    /// zero.
    /// </summary>
    public static decimal? GapPct(decimal? open, decimal? prevClose) =>
        open is not null && prevClose is > 0m ? Math.Round((open.Value - prevClose.Value) / prevClose.Value * 100m, 2) : null;
}
