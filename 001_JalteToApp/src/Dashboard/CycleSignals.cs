using System;
using System.Collections.Generic;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The cycle model's convergence signals (the cy_* ids of <see cref="SetupConditionIds"/>):
/// slow states read off the frames, and events read off this session's range against the
/// daily levels.
/// </summary>
public static class CycleSignals
{
    private static readonly HashSet<string> States = new(StringComparer.OrdinalIgnoreCase)
    {
        "cy_aligned_up", "cy_aligned_down", "cy_weekly_pullback", "cy_weekly_bounce", "cy_compression",
        "cy_quiet_pullback", "cy_heavy_selloff", "cy_sector_up", "cy_sector_down", "cy_spy_up", "cy_spy_down", "cy_leading",
    };

    /// <summary>A slow state (usually already on in the morning), not an event of the session.</summary>
    public static bool IsState(string? id) => id is not null && States.Contains(id);

    /// <summary>Add the cycle signals in force to the set.</summary>
    public static void Add(HashSet<string> s, CycleInfo c, decimal? last, decimal? sessionLow, decimal? sessionHigh)
    {
        void If(bool on, string id) { if (on) s.Add(id); }
        If(c.AlignedUp, "cy_aligned_up");
        If(c.AlignedDown, "cy_aligned_down");
        If(c.Weeks?.Trend == CycleTrend.PullbackUp, "cy_weekly_pullback");
        If(c.Weeks?.Trend == CycleTrend.BounceDown, "cy_weekly_bounce");
        If(c.Compression, "cy_compression");
        If(c.Weeks?.Trend == CycleTrend.PullbackUp && c.PullbackVolumeRatio < 0.7m, "cy_quiet_pullback");
        If(c.Weeks?.DownSide == true && c.PullbackVolumeRatio > 1.5m, "cy_heavy_selloff");
        If(c.Sector?.BigUp == true, "cy_sector_up");
        If(c.Sector?.BigDown == true, "cy_sector_down");
        If(c.Market?.BigUp == true, "cy_spy_up");
        If(c.Market?.BigDown == true, "cy_spy_down");
        If(c.VsSectorPct > 0m && c.BigUp, "cy_leading");
        if (last is not { } p) return;
        // Events: this session crossed a daily level.
        If(c.Sma20 is { } ma && sessionLow < ma && p > ma && c.BigUp, "cy_reclaim20_up");
        If(c.Sma20 is { } ma2 && sessionHigh > ma2 && p < ma2 && c.BigDown, "cy_lose20_down");
        If(c.HigherLow is { } hl && sessionLow >= hl && c.DailyAtr is { } atr && sessionLow - hl <= atr * 0.5m && p > hl, "cy_hold_hl");
        If(c.PrevHigh is { } ph && p > ph && sessionLow <= ph, "cy_break_yh");
        If(c.PrevLow is { } pl && p < pl && sessionHigh >= pl, "cy_break_yl");
        if (c.Compression && c.DailyBars.Count > 0)
        {
            var day = c.DailyBars[^1];
            If(p > day.High, "cy_squeeze_up");
            If(p < day.Low, "cy_squeeze_down");
        }
    }
}
