namespace JalteTo.Core.Market;

/// <summary>
/// Where a frame's price sits against its average:
/// uptrend, pullback inside an uptrend, chop, a bounce inside a downtrend,
/// or downtrend.
/// </summary>
public enum CycleTrend
{
    /// <summary>
    /// Na is the default value, so a frame whose Trend was never set labels itself "Not enough
    /// data".
    /// </summary>
    Na = 0,
    Up = 1,
    PullbackUp = 2,
    Sideways = 3,
    BounceDown = 4,
    Down = 5,
    /// <summary>An uptrend whose pullback fell under the leg's start.</summary>
    Broken = 6,
    /// <summary>A downtrend whose bounce rose over the leg's start.</summary>
    Reclaim = 7,
    // The App's names for the same trends.
    Pullback = PullbackUp,
    Bounce = BounceDown
}
