using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.Files;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The AE band watch, held on the card across ticks: a touch within 0.38% of VAL (support) or
/// 0.35% of VAH (resistance) starts a watch, 🔎 initial → 🎯 volume-confirmed → ⏳ waiting, then
/// one outcome: 🦘 bounce off VAL, 🔥 / 🐦‍🔥 recovery or breakout over VAH, or 🖐 rejection at
/// VAH. A higher phase replaces a lower one; an outcome holds until the level breaks the
/// other way or <see cref="Reset"/>.
/// </summary>
public sealed class BandWatchMachine
{
    private const decimal ValTouch = 0.0038m, VahTouch = 0.0035m, Strong = 0.01m;
    private BandWatchState? _watch;
    private int _touchBars;
    private bool _confirmed;

    /// <summary>Forget the watch (new ticker or blank card).</summary>
    public void Reset()
    {
        _watch = null;
        _confirmed = false;
    }

    /// <summary>Advance the watch by one price; null when no watch is running.</summary>
    public BandWatchIcon? Step(decimal last, decimal? val, decimal? vah, IReadOnlyList<OhlcBar> bars)
    {
        if (_watch is null)
        {
            if (val is { } lo && lo > 0m && Math.Abs(last - lo) / lo <= ValTouch) Start(true, lo, "VAL", bars);
            else if (vah is { } hi && hi > 0m && Math.Abs(last - hi) / hi <= VahTouch) Start(false, hi, "VAH", bars);
            else return null;
        }
        var w = _watch!;
        decimal d = (last - w.Level) / w.Level;
        // A volume bar 1.5× the session average confirms the touch.
        if (!_confirmed && bars.Count > 1 && bars[^1].Volume >= 1.5m * bars.Take(bars.Count - 1).Average(b => b.Volume))
            _confirmed = true;
        if (w.IsSupport)
        {
            // Support lost: the watch ends.
            if (d < -ValTouch) { Reset(); return null; }
            if (d >= Strong) Set(w, "recovery");
            else if (d > ValTouch && w.Phase is not "recovery") Set(w, "bounce");
        }
        else
        {
            if (d >= Strong && _confirmed) Set(w, "very_strong");
            else if (d > VahTouch && w.Phase is not "very_strong") Set(w, "recovery");
            else if (d < -Strong && w.Phase is not ("recovery" or "very_strong")) Set(w, "rejection");
        }
        if (w.Status == "watching")
            w.Phase = bars.Count - _touchBars >= 3 ? "waiting" : _confirmed ? "strong_touch" : "initial_touch";
        return Icon(w);
    }

    private void Start(bool support, decimal level, string type, IReadOnlyList<OhlcBar> bars)
    {
        _watch = new BandWatchState
        {
            IsSupport = support, Level = level, LevelType = type,
            StartTime = bars.Count > 0 ? bars[^1].Time : DateTimeOffset.Now,
        };
        _touchBars = bars.Count;
        _confirmed = false;
    }

    private static void Set(BandWatchState w, string phase)
    {
        w.Status = "resolved";
        w.Phase = phase;
    }

    private static BandWatchIcon Icon(BandWatchState w)
    {
        var (glyph, color) = w.Phase switch
        {
            "strong_touch" => ("🎯", "#F2C94C"),
            "waiting" => ("⏳", "#FFAA66"),
            "bounce" => ("🦘", "#77DD77"),
            "recovery" => ("🔥", "#00CC44"),
            "very_strong" => ("🐦\u200D🔥", "#006400"),
            "rejection" => ("🖐", "#FF4444"),
            _ => ("🔎", "#8B9BB0"),
        };
        return new BandWatchIcon(glyph, color, w.Phase, w.LevelType);
    }
}
