using System.Globalization;
using JalteTo.Core.Historical;

namespace JalteTo.Core.Market;

/// <summary>
/// One time frame's read on where the price sits: the average, the price vs
/// it, the last swings, where the price sits in the last leg, and how stretched
/// the price has got.
/// </summary>
public sealed class CycleFrame
{
    // Period of the average everything is measured from.
    public int AvgPeriod { get; init; }

    // Where the price sits there: above, below or chopping about the average.
    public CycleTrend Trend { get; init; }

    // The average and its slope.
    public decimal? Avg { get; init; }
    /// <summary>
    /// Both false means a flat average. Note checks rising before falling, so if both were set it
    /// would say "rising".
    /// </summary>
    public bool AvgRising { get; init; }
    public bool AvgFalling { get; init; }

    // The close of the frame's last bar, 0 when there are no bars.
    public decimal Close =>
        Bars.Count > 0 ? Bars[^1].Close : 0m;

    // Average true range at the frame's own scale. Nullable because a frame can
    // have too few bars.
    public decimal? Atr { get; init; }

    // The frame's name.
    public string Name { get; init; } = "";

    // The frame's bars oldest to newest.
    public IReadOnlyList<HistoricalDailyBar> Bars { get; init; } =
        Array.Empty<HistoricalDailyBar>();

    // Zigzag swings oldest to newest.
    public IReadOnlyList<CycleSwing> Swings { get; init; } =
        Array.Empty<CycleSwing>();

    // The two ends of the last leg as prices. LegFrom is the end the stock set
    // off from -- the trough on the way up, the peak on the way down.
    public decimal? LegFrom { get; init; }
    public decimal? LegTo { get; init; }

    // The same two ends as indexes into the frame's bars, because only the index
    // says WHEN that trough or peak happened -- prices repeat, so a price match
    // can find the wrong bar. The index is -1 when there is no leg to read.
    public int LegFromIndex { get; init; } = -1;
    /// <summary>
    /// Both indexes default to -1, so a frame built without a leg reads as having none.
    /// </summary>
    public int LegToIndex { get; init; } = -1;

    /// <summary>
    /// Where the stock sits in the last leg: 0 is <see cref="LegFrom"/> and 1 is
    /// <see cref="LegTo"/>. Values outside 0 to 1 mean the stock has run past
    /// that end. Null when there is no leg to read.
    /// </summary>
    public decimal? Retrace { get; init; }

    /// <summary>
    /// How stretched the price is, in ATRs. Null when it can't be read.
    /// </summary>
    public decimal? StretchAtr { get; init; }

    /// <summary>
    /// Na and any value not listed here fall through to "Not enough data".
    /// </summary>
    public string Label =>
        Trend switch
        {
            CycleTrend.Up => "Uptrend",
            CycleTrend.PullbackUp => "Pullback in uptrend",
            CycleTrend.Sideways => "Sideways",
            CycleTrend.BounceDown => "Bounce in downtrend",
            CycleTrend.Down => "Downtrend",
            CycleTrend.Broken => "Uptrend broken",
            CycleTrend.Reclaim => "Downtrend reclaimed",
            _ => "Not enough data"
        };

    // The frame's one-line reasoning: the price above or below the average, the
    // average's slope and its period; then, on a pullback or bounce, how much of
    // the leg was given or won back, and how stretched the price is when that
    // is at least 2 ATR.
    public string Note()
    {
        // If nothing below qualifies, the list stays empty and Note returns an empty string.
        var parts = new List<string>();

        // Close is 0 when there are no bars, so a frame with an average but no bars always reads
        // "below".
        if (Avg is { } avg)
            parts.Add((Close >= avg ? "above" : "below")
                + " a " + (AvgRising ? "rising" : AvgFalling ? "falling" : "flat")
                + " " + AvgPeriod + "-bar average");

        // The `or` is part of the pattern on Trend, so only pullbacks and bounces get this part.
        // Math.Round rounds halves to even: 0.625 gives 62.5, which becomes "62%". A Retrace past
        // the leg end gives more than 100%.
        if (Retrace is { } r && Trend is CycleTrend.PullbackUp or CycleTrend.BounceDown)
            parts.Add((Trend == CycleTrend.PullbackUp ? "gave back " : "won back ")
                + Math.Round(r * 100m).ToString("0", CultureInfo.InvariantCulture) + "% of the last leg");

        // The sign is dropped, so -2.34 and 2.34 both print "stretched 2.3 ATR". Anything under 2
        // in either direction adds nothing.
        if (StretchAtr is { } s && Math.Abs(s) >= 2m)
            parts.Add("stretched " + Math.Abs(s).ToString("0.0", CultureInfo.InvariantCulture) + " ATR");

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Sideways and Na count as neither side. UpSide and DownSide are never both true.
    /// </summary>
    public bool UpSide => Trend is CycleTrend.Up or CycleTrend.PullbackUp;
    public bool DownSide => Trend is CycleTrend.Down or CycleTrend.BounceDown;
}
