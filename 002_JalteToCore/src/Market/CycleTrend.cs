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
    Down = 5
}
