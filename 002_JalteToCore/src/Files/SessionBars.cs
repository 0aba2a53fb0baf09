/*
 * Turns CSV rows into time-ordered OHLC bars, can merge them into coarser minute buckets, and
 * derives indicators and a volume profile from them. FromRows parses and sorts the rows; Prepare
 * puts a list in ascending order and picks a bucket size, either from the caller or, for long
 * lists, from the current Eastern hour through DefaultIntervalMinutes. WilliamsR, Rsi, Atr,
 * RelVolume and LastHighs read the newest bars at the end of an ascending list. No state is kept
 * between calls.
 */
using System.Globalization;

namespace JalteTo.Core.Files;

/// <summary>
/// Shared bar / volume-profile helpers.
/// </summary>
public static class SessionBars
{
    /// <summary>Parse CSV bars: time, OHLC, optional volume/VWAP. Sorted ascending.</summary>
    public static IReadOnlyList<OhlcBar> FromRows(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        var bars = new List<OhlcBar>(rows.Count);
        foreach (var r in rows)
        {
            var high = SimpleCsv.Num(r, "High");
            var low = SimpleCsv.Num(r, "Low");
            var close = SimpleCsv.Num(r, "Close", "Adj Close");
            // Rows lacking high, low or close (close may come from "Adj Close") are skipped; a
            // missing open falls back to the close and a missing volume to zero.
            if (!high.HasValue || !low.HasValue || !close.HasValue) continue;

            var open = SimpleCsv.Num(r, "Open") ?? close.Value;
            var volume = SimpleCsv.Num(r, "Volume") ?? 0m;
            var vwap = SimpleCsv.Num(r, "VWAP");
            var time = SimpleCsv.Text(r, "date", "Date");
            // A blank or unparseable time stamp also drops the row.
            if (!TryTime(time, out var t)) continue;
            bars.Add(new OhlcBar(t, open, high.Value, low.Value, close.Value, volume, vwap));
        }
        // Sorting makes the result ascending whatever the file order was.
        bars.Sort((a, b) => a.Time.CompareTo(b.Time));
        return bars;
    }

    public static IReadOnlyList<OhlcBar> Prepare(IReadOnlyList<OhlcBar> bars, int? intervalMinutes = null)
    {
        if (bars.Count == 0) return bars;
        // Only the first and last times are compared, so a fully descending list is flipped and
        // any other order is kept as given.
        IReadOnlyList<OhlcBar> ordered = bars.Count > 1 && bars[0].Time > bars[^1].Time
            ? bars.Reverse().ToList()
            : bars;
        if (ordered.Count <= 1) return ordered;
        // An explicit interval of 2 or more always resamples; null or 1 falls through, and then
        // lists of up to 100 bars stay raw while longer ones get 3- or 5-minute buckets.
        if (intervalMinutes is > 1)
            return Resample(ordered, intervalMinutes.Value);
        if (ordered.Count <= 100) return ordered;
        return Resample(ordered, DefaultIntervalMinutes());
    }

    public static IReadOnlyList<OhlcBar> Resample(IReadOnlyList<OhlcBar> ordered, int minutes)
    {
        // Input must be ascending, because a bucket closes as soon as the floored time changes.
        if (minutes <= 0 || ordered.Count == 0) return ordered;
        var rows = new List<OhlcBar>();
        DateTimeOffset? bucket = null;
        decimal bo = 0, bh = 0, bl = 0, bc = 0, bv = 0;
        decimal? bvwap = null;
        DateTimeOffset bt = default;
        foreach (var row in ordered)
        {
            // Floor works within the hour, so with 5 minutes 10:07 maps to 10:05 and no bucket
            // spans an hour boundary.
            var floored = Floor(row.Time, minutes);
            if (bucket is null || floored != bucket)
            {
                if (bucket is not null)
                    rows.Add(new OhlcBar(bt, bo, bh, bl, bc, bv, bvwap));
                bucket = floored;
                bt = row.Time;
                bo = row.Open;
                bh = row.High;
                bl = row.Low;
                bc = row.Close;
                bv = row.Volume;
                bvwap = row.Vwap;
            }
            else
            {
                bh = Math.Max(bh, row.High);
                bl = Math.Min(bl, row.Low);
                bc = row.Close;
                bv += row.Volume;
                bvwap = row.Vwap;
                // A merged bar is stamped with its last member's time: bars at 10:05, 10:06 and
                // 10:07 become one bar at 10:07 with the 10:05 open, the 10:07 close, summed
                // volume and the last VWAP.
                bt = row.Time;
            }
        }
        if (bucket is not null)
            rows.Add(new OhlcBar(bt, bo, bh, bl, bc, bv, bvwap));
        return rows;
    }

    public static decimal? WilliamsR(IReadOnlyList<OhlcBar> bars, int period = 14, decimal? closeOverride = null)
    {
        // At least 6 bars are needed, and the window takes min(period, count - 1) bars, so 10 bars
        // with period 14 give a 9-bar window.
        if (bars.Count < 6) return null;
        var n = Math.Min(period, bars.Count - 1);
        if (n < 5) return null;
        var window = bars.Skip(bars.Count - n).Take(n).ToList();
        var high = window.Max(b => b.High);
        var low = window.Min(b => b.Low);
        // A positive override close replaces the last close and widens the range to contain it.
        var close = closeOverride is > 0 ? closeOverride.Value : bars[^1].Close;
        if (closeOverride is > 0)
        {
            if (close > high) high = close;
            if (close < low) low = close;
        }
        // A flat range returns -50; otherwise high 110, low 100, close 104 gives -100 * 6 / 10 =
        // -60.
        if (high == low) return -50m;
        var wr = -100m * (high - close) / (high - low);
        return Math.Round(wr, 1, MidpointRounding.AwayFromZero);
    }

    public static (decimal? cur, decimal? prev, int count) Rsi(IReadOnlyList<OhlcBar> bars, int period = 14)
    {
        var n = bars.Count;
        // At least period + 1 closes are needed; the bar count is returned either way.
        if (period < 1 || n < period + 1)
            return (null, null, n);

        var gains = new decimal[n];
        var losses = new decimal[n];
        for (var i = 1; i < n; i++)
        {
            var diff = bars[i].Close - bars[i - 1].Close;
            if (diff > 0) gains[i] = diff;
            else if (diff < 0) losses[i] = -diff;
        }

        decimal avgGain = 0, avgLoss = 0;
        // The seed is a plain mean of the first period changes, at indices 1 to period.
        for (var i = 1; i <= period; i++)
        {
            avgGain += gains[i];
            avgLoss += losses[i];
        }
        avgGain /= period;
        avgLoss /= period;
        var cur = RsiValue(avgGain, avgLoss);
        decimal? prev = null;

        // Later changes use Wilder smoothing: with period 14, an average gain of 1 and a new gain
        // of 2 give (1 * 13 + 2) / 14. prev holds the value before the final step and stays null
        // with exactly period + 1 bars.
        for (var i = period + 1; i < n; i++)
        {
            prev = cur;
            avgGain = (avgGain * (period - 1) + gains[i]) / period;
            avgLoss = (avgLoss * (period - 1) + losses[i]) / period;
            cur = RsiValue(avgGain, avgLoss);
        }

        return (
            Math.Round(cur, 1, MidpointRounding.AwayFromZero),
            prev is { } p ? Math.Round(p, 1, MidpointRounding.AwayFromZero) : null,
            n);
    }

    private static decimal RsiValue(decimal avgGain, decimal avgLoss)
    {
        // No losses gives 100, or 50 when there were no gains either; gain 2 and loss 1 give 100 -
        // 100 / 3 = 66.67.
        if (avgLoss == 0)
            return avgGain == 0 ? 50m : 100m;
        if (avgGain == 0)
            return 0m;
        var rs = avgGain / avgLoss;
        return 100m - (100m / (1m + rs));
    }

    public static decimal? Atr(IReadOnlyList<OhlcBar> bars, int period = 14)
    {
        if (bars.Count < period + 1) return null;
        var tr = new decimal[bars.Count];
        // The first bar has no previous close, so its true range is just high minus low.
        tr[0] = bars[0].High - bars[0].Low;
        for (var i = 1; i < bars.Count; i++)
        {
            var hl = bars[i].High - bars[i].Low;
            var hc = Math.Abs(bars[i].High - bars[i - 1].Close);
            var lc = Math.Abs(bars[i].Low - bars[i - 1].Close);
            tr[i] = Math.Max(hl, Math.Max(hc, lc));
        }
        decimal sum = 0;
        // A plain mean of the last period true ranges; the count check ensures each of them has a
        // previous close.
        for (var i = bars.Count - period; i < bars.Count; i++)
            sum += tr[i];
        return sum / period;
    }

    public static decimal RelVolume(IReadOnlyList<OhlcBar> bars)
    {
        // Fewer than 8 bars returns a neutral 1.
        if (bars.Count < 8) return 1;
        var n = Math.Min(30, bars.Count);
        var vols = new decimal[n];
        for (var i = 0; i < n; i++)
            vols[i] = bars[bars.Count - n + i].Volume;
        Array.Sort(vols);
        // The median covers up to the last 30 volumes, including the last bar itself: a median of
        // 200 and a last volume of 300 give 1.5. A zero median returns 1.
        var med = n % 2 == 1 ? vols[n / 2] : (vols[n / 2 - 1] + vols[n / 2]) / 2;
        return med <= 0 ? 1 : bars[^1].Volume / med;
    }

    public static IReadOnlyList<decimal> LastHighs(IReadOnlyList<OhlcBar> bars, int count = 5)
    {
        if (bars.Count == 0 || count <= 0) return Array.Empty<decimal>();
        var n = Math.Min(count, bars.Count);
        var result = new decimal[n];
        // Highs come back oldest first.
        for (var i = 0; i < n; i++)
            result[i] = bars[bars.Count - n + i].High;
        return result;
    }

    /// <summary>Volume-weighted session typical-price VWAP across bars.</summary>
    public static decimal? SessionVwap(IReadOnlyList<OhlcBar> bars)
    {
        decimal px = 0, vol = 0;
        foreach (var b in bars)
        {
            var typical = (b.High + b.Low + b.Close) / 3m;
            px += typical * b.Volume;
            vol += b.Volume;
        }
        // Returns null when total volume is zero, as for an empty list.
        return vol > 0 ? px / vol : null;
    }

    public static SessionVolumeProfile? VolumeProfile(IReadOnlyList<OhlcBar> bars, decimal valueAreaPercent = 0.70m)
    {
        if (bars.Count < 4) return null;
        var anchor = bars[^1].Close;
        // Below a price of 1, bins are 0.1% of the last close (0.50 gives 0.0005); otherwise they
        // are one cent. Each bar's whole volume goes to the bin of its close.
        var binWidth = anchor > 0 && anchor < 1
            ? anchor * 0.001m
            : 0.01m;

        var profile = new SortedDictionary<decimal, decimal>();
        decimal total = 0;
        foreach (var b in bars)
        {
            var price = binWidth == 0.01m
                ? Math.Round(b.Close, 2, MidpointRounding.AwayFromZero)
                : Math.Round(b.Close / binWidth, MidpointRounding.AwayFromZero) * binWidth;
            profile.TryGetValue(price, out var v);
            profile[price] = v + b.Volume;
            total += b.Volume;
        }
        if (profile.Count == 0 || total <= 0) return null;

        // The point of control is the heaviest bin; ties keep the lowest price because keys run
        // ascending and only a strictly larger volume replaces it.
        var pocPrice = profile.First().Key;
        var pocVol = profile.First().Value;
        foreach (var (p, v) in profile)
        {
            if (v > pocVol)
            {
                pocPrice = p;
                pocVol = v;
            }
        }

        // With three or fewer bins, the value area is the whole price range.
        if (profile.Count <= 3)
            return new SessionVolumeProfile(profile.Keys.Max(), profile.Keys.Min(), pocPrice);

        decimal area = pocVol;
        var vah = pocPrice;
        var val = pocPrice;
        var upper = new SortedDictionary<decimal, decimal>();
        var lower = new SortedDictionary<decimal, decimal>();
        foreach (var kv in profile)
        {
            if (kv.Key > pocPrice) upper[kv.Key] = kv.Value;
            else if (kv.Key < pocPrice) lower[kv.Key] = kv.Value;
        }

        var guard = 0;
        // Each pass adds the heaviest remaining bin above or below the POC, taking the upper one
        // on a tie, even if it is not adjacent. This stops at the target share, when both sides
        // are used up, or after 50 additions.
        while (area / total < valueAreaPercent && guard++ < 50)
        {
            var hasUpper = TryMaxBin(upper, out var upPrice, out var upVol);
            var hasLower = TryMaxBin(lower, out var loPrice, out var loVol);
            if (!hasUpper && !hasLower) break;
            if (hasUpper && (!hasLower || upVol >= loVol))
            {
                vah = Math.Max(vah, upPrice);
                area += upVol;
                upper.Remove(upPrice);
            }
            else
            {
                val = Math.Min(val, loPrice);
                area += loVol;
                lower.Remove(loPrice);
            }
        }

        return new SessionVolumeProfile(vah, val, pocPrice);
    }

    private static bool TryMaxBin(
        SortedDictionary<decimal, decimal> side,
        out decimal price,
        out decimal volume)
    {
        price = 0;
        volume = 0;
        if (side.Count == 0) return false;
        var any = false;
        foreach (var kv in side)
        {
            if (!any || kv.Value > volume)
            {
                price = kv.Key;
                volume = kv.Value;
                any = true;
            }
        }
        // Returns false when the side is empty or its heaviest bin has zero volume, so zero-volume
        // bins never widen the value area; ties keep the lower price.
        return any && volume > 0;
    }

    public static decimal? WeeklyOrSessionPoc(
        decimal? sessionPoc,
        decimal? weeklyPoc,
        int easternHour)
        => easternHour < 11 ? sessionPoc ?? weeklyPoc : weeklyPoc ?? sessionPoc;

    public static int DefaultIntervalMinutes()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var et = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, tz);
            // 3-minute buckets before 11 Eastern and 5-minute buckets after; 5 is also used when
            // the zone can't be found or is invalid.
            return et.Hour < 11 ? 3 : 5;
        }
        catch (TimeZoneNotFoundException)
        {
            return 5;
        }
        catch (InvalidTimeZoneException)
        {
            return 5;
        }
    }

    private static DateTimeOffset Floor(DateTimeOffset time, int minutes)
    {
        var flooredMin = (time.Minute / minutes) * minutes;
        // Seconds are dropped and the original offset is kept.
        return new DateTimeOffset(time.Year, time.Month, time.Day, time.Hour, flooredMin, 0, time.Offset);
    }

    private static bool TryTime(string? stamp, out DateTimeOffset time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(stamp)) return false;
        if (DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            return true;
        // Stamps that DateTimeOffset rejects are retried as a DateTime and treated as local time.
        if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
        {
            time = new DateTimeOffset(local);
            return true;
        }
        return false;
    }
}
