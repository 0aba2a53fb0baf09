using System;
using System.Collections.Generic;
using JalteTo.Core.Files;

namespace JalteTo.Core.Swing;

/// <summary>
/// One symbol's H1 / H4 / D1 bars plus the answer to the only timing question the engine asks:
/// "what had actually closed by this moment?"
///
/// <para>A daily bar stamped 13 Jul exists in the history from midnight of 13 Jul, but it does not
/// HAPPEN until the session closes that day. Using it before then is the same leak the realistic
/// backtest exists to remove: every day's high, low and close would appear at that day's open.</para>
///
/// <para>Timezones, in one place:
/// - Crypto data is UTC (OKX ts), so a Mon 00:00Z daily bar closes Tue 00:00Z and an H4 bar opens
///   00/04/.../20Z.
/// - Equity data is Eastern Time as an offset (bars generated 09:30-15:30 ET), so a daily bar closes
///   16:00 ET and an H1 bar closes on the hour. Get this wrong and the engine evaluates bars that
///   have not printed yet.</para>
/// </summary>
public sealed class SwingSeries
{
    private readonly DateTimeOffset[] _closeH1;
    private readonly DateTimeOffset[] _closeH4;
    private readonly DateTimeOffset[] _closeD1;

    /// <summary>
    /// Bars are sorted and H4 is built before any close times are worked out, because the close
    /// arrays are indexed in step with the sorted lists and must line up bar for bar.
    /// </summary>
    public SwingSeries(string symbol, bool isCrypto, IReadOnlyList<OhlcBar> h1, IReadOnlyList<OhlcBar> d1)
    {
        Symbol = symbol ?? "";
        IsCrypto = isCrypto;
        H1 = Sorted(h1);
        D1 = Sorted(d1);
        H4 = BuildH4(H1, isCrypto);
        _closeH1 = CloseTimes(SwingTf.H1, H1);
        _closeH4 = CloseTimes(SwingTf.H4, H4);
        _closeD1 = CloseTimes(SwingTf.D1, D1);
    }

    public string Symbol { get; }
    public bool IsCrypto { get; }

    /// <summary>Earliest → latest, as loaded. The engine never sees the future: callers always slice
    /// with <see cref="ClosedCount"/>.</summary>
    public IReadOnlyList<OhlcBar> H1 { get; }
    public IReadOnlyList<OhlcBar> H4 { get; }
    public IReadOnlyList<OhlcBar> D1 { get; }

    public IReadOnlyList<OhlcBar> Bars(SwingTf tf) =>
        tf == SwingTf.H1 ? H1 : tf == SwingTf.H4 ? H4 : D1;

    /// <summary>The instant a bar's data becomes usable (its close, in its own timezone).</summary>
    public DateTimeOffset CloseTime(SwingTf tf, OhlcBar bar) => CloseOf(tf, bar.Time, IsCrypto);

    /// <summary>How many bars of <paramref name="tf"/> had closed by <paramref name="at"/>.</summary>
    public int ClosedCount(SwingTf tf, DateTimeOffset at)
    {
        var c = CloseArray(tf);
        int lo = 0, hi = c.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Upper-bound search: a bar whose close equals the asking moment counts as closed, so
            // at exactly 10:30 ET the 09:30 H1 bar is included.
            if (c[mid] <= at) lo = mid + 1; else hi = mid;
        }
        // Returns 0 when nothing had closed yet, and the full count when every bar has; callers
        // can slice with it directly.
        return lo;
    }

    /// <summary>Close time of the newest bar of <paramref name="tf"/>, or null when there is none.</summary>
    public DateTimeOffset? LastClose(SwingTf tf)
    {
        var c = CloseArray(tf);
        return c.Length == 0 ? null : c[^1];
    }

    private DateTimeOffset[] CloseArray(SwingTf tf) =>
        tf == SwingTf.H1 ? _closeH1 : tf == SwingTf.H4 ? _closeH4 : _closeD1;

    /// <summary>
    /// Must only be called after IsCrypto is set, since the close rule depends on it.
    /// </summary>
    private DateTimeOffset[] CloseTimes(SwingTf tf, IReadOnlyList<OhlcBar> bars)
    {
        var times = new DateTimeOffset[bars.Count];
        for (int i = 0; i < bars.Count; i++) times[i] = CloseOf(tf, bars[i].Time, IsCrypto);
        // Monotonic, because the binary search in ClosedCount needs it. Clamping keeps such bars
        // in the past, so nothing trades on them early.
        for (int i = 1; i < times.Length; i++)
            if (times[i] < times[i - 1]) times[i] = times[i - 1];
        return times;
    }

    private static DateTimeOffset CloseOf(SwingTf tf, DateTimeOffset start, bool isCrypto)
    {
        if (isCrypto) return start + SwingTfs.Length(tf);

        var et = SwingDataEt.Date(start);
        var dayClose = SwingDataEt.At(et, SwingDataEt.Close);
        switch (tf)
        {
            case SwingTf.H1:
                // 09:30-10:30 closes 10:30 -- one hour on, never later than the session.
                var next = start + TimeSpan.FromHours(1);
                // The last H1 bar of the equity day starts 15:30 but closes at the session close,
                // 16:00, not 16:30.
                return next < dayClose ? next : dayClose;
            case SwingTf.H4:
                // The first half of the day ends at the midday print; the second half runs to close.
                return SwingDataEt.ToEt(start).TimeOfDay < SwingDataEt.Mid
                    ? SwingDataEt.At(et, SwingDataEt.Mid)
                    : dayClose;
            default:
                return dayClose;
        }
    }

    private static List<OhlcBar> Sorted(IReadOnlyList<OhlcBar>? bars)
    {
        var list = bars == null ? new List<OhlcBar>() : new List<OhlcBar>(bars);
        // List.Sort is not stable, so bars sharing a timestamp may come out in either order.
        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    // ==================================================================== H4
    // The bucket is derived here so this file stays self-contained.

    private static DateTimeOffset? BucketStart(DateTimeOffset start, bool isCrypto)
    {
        if (isCrypto)
        {
            var utc = start.ToUniversalTime();
            // Floors the UTC hour to a multiple of four, e.g. 13:00Z falls in the 12:00Z bucket.
            return new DateTimeOffset(utc.Year, utc.Month, utc.Day, (utc.Hour / 4) * 4, 0, 0, TimeSpan.Zero);
        }
        var et = SwingDataEt.ToEt(start);
        var t = et.TimeOfDay;
        // Equity bars outside the regular session belong to no H4 bucket and are dropped from H4.
        if (t < SwingDataEt.Open || t >= SwingDataEt.Close) return null;
        var day = DateOnly.FromDateTime(et.DateTime);
        return t < SwingDataEt.Mid ? SwingDataEt.At(day, SwingDataEt.Open) : SwingDataEt.At(day, SwingDataEt.Mid);
    }

    /// <summary>
    /// Assumes the H1 input is already sorted, so bars of one bucket arrive together; a bucket seen
    /// again later would start a second bar.
    /// </summary>
    private static List<OhlcBar> BuildH4(IReadOnlyList<OhlcBar> h1, bool isCrypto)
    {
        var list = new List<OhlcBar>();
        DateTimeOffset? cur = null;
        decimal o = 0, h = 0, l = 0, c = 0, vol = 0;
        foreach (var bar in h1)
        {
            var bucket = BucketStart(bar.Time, isCrypto);
            if (bucket == null) continue;
            if (cur != null && cur.Value == bucket.Value)
            {
                if (bar.High > h) h = bar.High;
                if (bar.Low < l) l = bar.Low;
                c = bar.Close;
                vol += bar.Volume;
                continue;
            }
            // A new bucket means the previous one is complete, so it is emitted before the running
            // values are reset.
            if (cur != null) list.Add(new OhlcBar(cur.Value, o, h, l, c, vol, null));
            cur = bucket.Value;
            o = bar.Open; h = bar.High; l = bar.Low; c = bar.Close; vol = bar.Volume;
        }
        // Emits the final bucket, which the loop never closes; an empty input yields an empty
        // list.
        if (cur != null) list.Add(new OhlcBar(cur.Value, o, h, l, c, vol, null));
        return list;
    }
}
