/*
 * Turns a session's OHLC bars into four chart chips (VS, BB, W/M and PRE), each a LiveChip with a
 * label, a fill colour and a tooltip. Evaluate settles the failed-retail state first, because it
 * changes two chips: the BB slot shows FR instead of Bollinger bands, and a wash is labelled T
 * instead of W. Volume tests compare the last bar's volume with medians or relative-volume
 * readings of earlier bars, and price tests use session VWAP and a 14-bar ATR from SessionBars.
 * The class keeps no state, so every call recomputes everything from the bars it is given.
 */
namespace JalteTo.Core.Files;

using JalteTo.Core.Display;
using JalteTo.Core.Settings;


/// <summary>The live condition chips: VS · BB · W/M · PRE.</summary>
public static class SessionLiveChips
{
    /// <summary>
    /// A lastPrice or failedRetail passed by the caller replaces the computed value. With no bars
    /// and no lastPrice, last is null, so PRE is null.
    /// </summary>
    public static (LiveChip? Vs, LiveChip? Bb, LiveChip? Wm, LiveChip? Pre) Evaluate(IReadOnlyList<OhlcBar> bars, int easternHour,
        bool engulfActive = false, decimal? lastPrice = null, bool? failedRetail = null)
    {
        // FailedRetail runs only when the caller has not supplied the answer.
        bool failed = failedRetail ?? FailedRetail(bars, easternHour, engulfActive);
        decimal? last = lastPrice ?? (bars.Count > 0 ? bars[^1].Close : null);
        LiveChip? pre = Pre(last, SessionBars.SessionVwap(bars), SessionBars.Atr(bars, 14), engulfActive);
        LiveChip? bb = failed ? FrChip(bars) : Bb(bars);
        LiveChip? vs = Vs(bars, easternHour);
        LiveChip? wm = Wm(bars, failed);
        return (vs, bb, wm, pre);
    }

    /// <summary>PRE↑/PRE↓, or null when inactive.</summary>
    public static LiveChip? Pre(decimal? last, decimal? vwap, decimal? atr, bool engulfActive)
    {
        // PRE stays hidden while an engulf is active, and whenever VWAP, ATR or a price is missing
        // or ATR is not positive.
        if (engulfActive || last is null || vwap is null || atr is null || atr.Value <= 0) return null;
        // Example: last 100.2, VWAP 100 and ATR 0.5 give a distance of 0.4 ATR, so the chip shows
        // only if 0.4 is no more than PreMaxDistAtr.
        if (Math.Abs(last.Value - vwap.Value) > Th.PreMaxDistAtr * atr.Value) return null;
        // Price below VWAP gives PRE↑, and price at or above VWAP gives PRE↓.
        return last.Value < vwap.Value
            ? new LiveChip { Label = "PRE↑", Fill = "#90EE90", Tip = LiveChipTips.Pre(true, last.Value, vwap.Value, atr.Value) }
            : new LiveChip { Label = "PRE↓", Fill = "#FFAA66", Tip = LiveChipTips.Pre(false, last.Value, vwap.Value, atr.Value) };
    }

    /// <summary>Failed retail auction: the last two closes sit within the μ band, volume is present, and absorption is confirmed.</summary>
    public static bool FailedRetail(IReadOnlyList<OhlcBar> bars, int easternHour, bool engulfActive)
    {
        // Failed retail needs an active engulf, at least 8 bars, and an Eastern hour from 9
        // through 15.
        if (!engulfActive || bars.Count < 8 || easternHour < 9 || easternHour >= 16) return false;
        decimal? mu = SessionBars.SessionVwap(bars); decimal? atr = SessionBars.Atr(bars, 14);
        if (mu is null || atr is null || atr.Value <= 0 || bars.Count < 3) return false;
        // The band is a half-width around VWAP, measured in ATR multiples.
        decimal band = Th.FrBandAtr * (decimal)atr;
        // Both of the last two closes must lie within the band, and a close exactly on the edge
        // still passes here.
        for (int k = 1; k <= 2; k++)
            if (Math.Abs(bars[bars.Count - k].Close - (decimal)mu) > band) return false;
        if (!(SessionBars.RelVolume(bars) > 0.5m)) return false;
        // The last close must be strictly inside the band, and absorption must show up in either
        // of two independent tests.
        return Math.Abs(bars[^1].Close - (decimal)mu) < band && (InstitutionalAbsorption(bars) || RecentVolumeAbsorption(bars));
    }

    /// <summary>
    /// The AV absorption chip outranks a spike, a spike outranks the hourly bands, and fewer than 8
    /// bars gives a waiting chip. Example: at hour 10, a relative volume of 1.0 is at least 0.95
    /// but below 1.45, so the reading is Elevated.
    /// </summary>
    public static LiveChip Vs(IReadOnlyList<OhlcBar> bars, int easternHour)
    {
        if (bars.Count < 8) return LiveChip.Missing("VS", LiveChipTips.Waiting("VS", "Volume surge", bars.Count, 8));
        decimal freq = SessionBars.RelVolume(bars);
        var (absorption, showA) = Absorption(bars);
        (decimal red, decimal orange, decimal calm) = VsBands(easternHour);

        string VsTip(string fill, string reading, string? abs = null) =>
            LiveChipTips.Vs(freq, fill, reading, red, orange, calm, Th.VsSpikeRatio, easternHour, abs);

        if (showA && absorption == "Bullish") return new LiveChip { Label = "AV", Fill = "#195905", Tip = VsTip("#195905", "Bullish absorption", "Bullish") };
        if (showA && absorption == "Bearish") return new LiveChip { Label = "AV", Fill = "#8B0000", Tip = VsTip("#8B0000", "Bearish absorption", "Bearish") };
        // A spike is tested before the hourly ladder, so a ratio at or above VsSpikeRatio is
        // bright red at any hour.
        if (freq >= Th.VsSpikeRatio) return new LiveChip { Label = "VS", Fill = "#FF0000", Tip = VsTip("#FF0000", "Spike") };

        string fill, reading;
        // Each tier includes its own boundary, so a value exactly equal to calm reads Calm, and
        // anything between calm and orange reads Normal.
        if (freq >= red) { fill = "#FF6666"; reading = "Heavy"; }
        else if (freq >= orange) { fill = "#FFAA66"; reading = "Elevated"; }
        else if (freq <= calm) { fill = "#77DD77"; reading = "Calm"; }
        else { fill = "#FCFFA4"; reading = "Normal"; }
        return new LiveChip { Label = "VS", Fill = fill, Tip = VsTip(fill, reading) };
    }

    /// <summary>Before 11: 0.35 / 11–13: 0.30 / later: 0.25.</summary>
    public static decimal VsCalmMax(int easternHour) => VsBands(easternHour).calm;

    /// <summary>
    /// The thresholds rise as the day goes on. Example: hour 12 gives red 1.60, orange 1.10 and
    /// calm 0.30.
    /// </summary>
    static (decimal red, decimal orange, decimal calm) VsBands(int easternHour)
    {
        if (easternHour < 11) return (1.45m, 0.95m, 0.35m);
        if (easternHour < 13) return (1.60m, 1.10m, 0.30m);
        return (1.85m, 1.35m, 0.25m);
    }

    /// <summary>
    /// Bands are mean ± 2 sample standard deviations of the last 20 closes, and width is a
    /// percentage of the last close. A break outside either band outranks a squeeze.
    /// </summary>
    public static LiveChip Bb(IReadOnlyList<OhlcBar> bars)
    {
        const int period = 20, sample = 50;
        if (bars.Count < period) return LiveChip.Missing("--", LiveChipTips.Waiting("BB", "Bollinger bands", bars.Count, period));
        var closes = bars.Select(b => b.Close).ToList();
        var window = closes.Skip(Math.Max(0, closes.Count - period)).ToList();
        decimal mean = window.Average();
        decimal std = SampleStd(window);
        decimal upperOrig = mean + 2 * std, lowerOrig = mean - 2 * std;
        decimal last = closes[^1];
        // Example: mean 100 and std 0.5 give bands at 101 and 99, so with a last close of 100 the
        // width is 2.0%.
        decimal widthPct = last > 0 ? (upperOrig - lowerOrig) / last * 100m : 0m;
        string BbTip(string reading, string fill) => LiveChipTips.Bb(reading, fill, last, upperOrig, lowerOrig, widthPct, bars.Count >= sample);

        bool sq;
        // Below 50 bars only the fixed width threshold applies. From 50 bars on, width is judged
        // against its own recent median.
        if (bars.Count < sample) sq = widthPct < Th.BbSqueezeWidthPct;
        else sq = SqueezeVsMedian(closes, widthPct, last);

        // A break needs the close to pass the band by BbBreakBuffer in price units, not just to
        // touch it.
        if (last > upperOrig + Th.BbBreakBuffer) return new LiveChip { Label = "BB", Fill = "#77DD77", Tip = BbTip("Bull break above the upper band", "#77DD77") };
        if (last < lowerOrig - Th.BbBreakBuffer) return new LiveChip { Label = "BB", Fill = "#FF6666", Tip = BbTip("Bear break below the lower band", "#FF6666") };
        if (sq) return new LiveChip { Label = "BB", Fill = "#FFFF00", Tip = BbTip("Squeeze — bands tight", "#FFFF00") };
        return new LiveChip { Label = "BB", Fill = "#D3D3D3", Tip = BbTip("No signal — inside the bands", "#D3D3D3") };
    }

    public static bool IsWash(IReadOnlyList<OhlcBar> bars) => CheckWash(bars).IsWash;

    /// <summary>
    /// The last bar must itself qualify. Then each of the earlier bars inside ConfirmWindow that
    /// also qualifies adds one, and IsWash needs at least ConfirmBars. Example: the last bar and
    /// the one two back hit but the one in between does not, so Confirmed is 2. The loop bound
    /// keeps every index at 1 or more, because BarWash needs a previous close.
    /// </summary>
    public static WashCheck CheckWash(IReadOnlyList<OhlcBar> bars)
    {
        var none = new WashCheck(false, 0, 0, 0, 0, 0, 0);
        if (bars.Count < WashRules.MinBars) return none;
        decimal? atrNullable = SessionBars.Atr(bars, 14);
        if (atrNullable is not decimal atr || atr <= 0) return none;

        (bool hit, WashCheck now) = BarWash(bars, bars.Count - 1, atr);
        if (!hit) return none with { Confirmed = 0 };

        int confirmed = 1;
        for (int back = 2; back <= WashRules.ConfirmWindow && bars.Count - back >= 1; back++)
            if (BarWash(bars, bars.Count - back, atr).Hit) confirmed += 1;

        // The metrics reported are those of the last bar, not of the confirming bars.
        return now with { IsWash = confirmed >= WashRules.ConfirmBars, Confirmed = confirmed };
    }

    /// <summary>
    /// Index 0 and non-positive closes never count. Volume is compared with the median of up to 25
    /// preceding bars, not including the bar itself. The body test passes if the body is small
    /// relative to the range or is at most 0.25 ATR. Example: volume 3000 against a median of 1500
    /// gives a relVolume of 2.
    /// </summary>
    static (bool Hit, WashCheck Metrics) BarWash(IReadOnlyList<OhlcBar> bars, int index, decimal atr)
    {
        var bar = bars[index];
        if (index < 1 || bar.Close <= 0) return (false, new WashCheck(false, 0, 0, 0, 0, 0, 0));

        int v0 = Math.Max(0, index - WashRules.VolumeLookback);
        decimal medianVolume = Median(Enumerable.Range(v0, index - v0).Select(k => bars[k].Volume).ToArray());
        // With no usable volume history the median is 0, and relVolume is set to 0 instead of
        // dividing.
        decimal relVolume = medianVolume > 0 ? bar.Volume / medianVolume : 0m;
        decimal range = bar.High - bar.Low;
        decimal body = Math.Abs(bar.Close - bar.Open);
        // A zero-range bar counts as having no body.
        decimal bodyOfRange = range > 0 ? body / range : 0m;
        decimal bodyAtr = body / atr;
        decimal rangeAtr = range / atr;
        decimal moveAtr = Math.Abs(bar.Close - bars[index - 1].Close) / atr;
        bool hit = relVolume >= WashRules.MinRelVolume
                   && (bodyOfRange <= WashRules.MaxBodyOfRange || bodyAtr <= WashRules.MaxBodyAtr)
                   && rangeAtr <= WashRules.MaxRangeAtr
                   && moveAtr <= WashRules.MaxMoveAtr;
        return (hit, new WashCheck(hit, relVolume, bodyOfRange, bodyAtr, rangeAtr, moveAtr, hit ? 1 : 0));
    }

    public static LiveChip Wm(IReadOnlyList<OhlcBar> bars, bool failedRetail = false)
    {
        var wash = CheckWash(bars);
        if (wash.IsWash)
        {
            string tip = LiveChipTips.Wash(failedRetail, wash.RelVolume, wash.RangeAtr, wash.MoveAtr, wash.BodyOfRange,
                wash.BodyAtr, wash.Confirmed, WashRules.MinRelVolume, WashRules.MaxRangeAtr, WashRules.MaxMoveAtr);
            return failedRetail
                ? new LiveChip { Label = "T", Fill = "#FF0000", Tip = tip }
                : new LiveChip { Label = "W", Fill = "#FF0000", Tip = tip };
        }

        if (bars.Count < 22)
            return LiveChip.Missing("--", LiveChipTips.Waiting("WM", "Wash / MACD", bars.Count, 22, "MACD 8/17/9 needs about 22 bars. A wash (W) can still show before then."));

        var closes = bars.Select(b => b.Close).ToArray();
        var ema8 = Ema(closes, 8);
        var ema17 = Ema(closes, 17);
        var line = new decimal[closes.Length];
        for (int k = 0; k < closes.Length; k++) line[k] = ema8[k] - ema17[k];
        var sig = Ema(line, 9);
        decimal hist = line[^1] - sig[^1];
        decimal lv = line[^1];
        string fill;
        // A positive histogram is strong when it exceeds 8% of the line's magnitude. Weak negative
        // and zero histograms fall through to orange.
        if (hist > 0 && lv > sig[^1] && Math.Abs(hist) > 0.08m * Math.Abs(lv)) fill = "#77DD77";
        else if (hist > 0 && lv > sig[^1]) fill = "#90EE90";
        else if (hist < 0 && lv < sig[^1] && Math.Abs(hist) > 0.08m * Math.Abs(lv)) fill = "#FF6666";
        else fill = "#FFB347";
        return new LiveChip { Label = "M", Fill = fill, Tip = LiveChipTips.Macd(lv, sig[^1], hist, fill) };
    }

    /// <summary>
    /// Shows the last close's distance from VWAP in ATRs, or 0 when VWAP or ATR is unavailable.
    /// </summary>
    static LiveChip FrChip(IReadOnlyList<OhlcBar> bars)
    {
        decimal? mu = SessionBars.SessionVwap(bars), atr = SessionBars.Atr(bars, 14);
        decimal rv = SessionBars.RelVolume(bars);
        decimal atrDist = mu is not null && atr is decimal a && a > 0 && bars.Count > 0
            ? Math.Abs(bars[^1].Close - mu.Value) / a : 0m;
        return new LiveChip { Label = "FR", Fill = "#FF0000", Tip = LiveChipTips.Fr(atrDist, rv) };
    }

    /// <summary>
    /// Re-runs Absorption on every prefix that ends at index 19 or later (Absorption needs 20 bars)
    /// and whose last bar falls within 25 minutes of the newest bar. Two same-direction readings
    /// are enough. Each prefix is copied, so the cost grows with the session length.
    /// </summary>
    static bool InstitutionalAbsorption(IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count < 20) return false;
        var cutoff = bars[^1].Time - TimeSpan.FromMinutes(25);
        int bull = 0, bear = 0;
        for (int k = 19; k < bars.Count; k++)
        {
            if (bars[k].Time < cutoff) continue;
            var (ab, show) = Absorption(bars.Take(k + 1).ToList());
            if (!show) continue;
            if (ab == "Bullish") bull += 1;
            else if (ab == "Bearish") bear += 1;
        }
        return bull >= 2 || bear >= 2;
    }

    /// <summary>
    /// Compares the mean volume of the last 8 bars with the median of the last 30 or fewer, a
    /// window that includes those 8. Example: a mean of 3500 against a median of 2000 is exactly
    /// 1.75, which is not enough.
    /// </summary>
    static bool RecentVolumeAbsorption(IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count < 12) return false;
        int n = bars.Count;
        int w = Math.Min(8, n);
        decimal s = 0;
        for (int k = n - w; k < n; k++) s += bars[k].Volume;
        decimal recentMean = s / w;
        int b = Math.Min(30, n);
        if (b < 10) return false;
        var baseline = new decimal[b];
        for (int j = 0; j < b; j++) baseline[j] = bars[n - b + j].Volume;
        decimal bm = Median(baseline);
        return bm > 0 && recentMean / bm > 1.75m;
    }

    /// <summary>
    /// Looks for a heavy-volume bar with a narrow range but a real body. Its volume must beat
    /// AvMinRelVol times the prior median and be at least 1.6 times the median of the five bars
    /// before it. Direction comes from candle colour, and a doji gives nothing.
    /// </summary>
    static (string? Absorption, bool Show) Absorption(IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count < 20) return (null, false);
        var last = bars[^1];
        var prior = bars.Take(bars.Count - 1).ToList();
        if (prior.Count < 10) return (null, false);

        decimal priorMed = Median(prior.Select(b => b.Volume).ToArray());
        if (priorMed <= 0 || last.Volume / priorMed <= Th.AvMinRelVol) return (null, false);

        decimal? atr = SessionBars.Atr(bars, 14);
        decimal lastRange = last.High - last.Low;
        const decimal AvMinBarRangeAtr = 0.55m, AvMinBarRangePriceFloor = 0.003m, AvMinBodyToRangeRatio = 0.0015m;
        const decimal AvMaxBarVolumeVsReferenceMedian = 1.6m;

        // Without a positive ATR, the range limit falls back to 0.3% of the close.
        if (atr is decimal av && av > 0)
        {
            if (lastRange / av >= AvMinBarRangeAtr) return (null, false);
        }
        else if (last.Close > 0 && lastRange > AvMinBarRangePriceFloor * last.Close) return (null, false);

        // The minimum body is measured against the close price. Example: a close of 200 needs a
        // body of at least 0.30.
        if (last.Close > 0 && Math.Abs(last.Close - last.Open) < AvMinBodyToRangeRatio * last.Close) return (null, false);

        decimal baseMed = Median(prior.TakeLast(Math.Min(5, prior.Count)).Select(b => b.Volume).ToArray());
        if (baseMed > 0 && last.Volume < AvMaxBarVolumeVsReferenceMedian * baseMed) return (null, false);

        if (last.Close > last.Open) return ("Bullish", true);
        if (last.Close < last.Open) return ("Bearish", true);
        return (null, false);
    }

    /// <summary>
    /// Builds a rolling 20-close band width (4·sd/close·100) for each bar from index 19 on, and
    /// takes the median of the latest 30. Example: a median of 2.0 and a current width of 1.2 give
    /// a ratio of 0.6, which is below 0.65, and 1.2 is under 1.8, so this is a squeeze.
    /// </summary>
    static bool SqueezeVsMedian(List<decimal> closes, decimal lastWidthPct, decimal lastClose)
    {
        const int period = 20, sample = 50, recentWin = 30;
        if (closes.Count < sample || lastClose <= 0)
            return lastWidthPct < Th.BbSqueezeWidthPct;

        var widths = new List<decimal>();
        for (int k = period - 1; k < closes.Count; k++)
        {
            var win = closes.Skip(k - (period - 1)).Take(period).ToList();
            decimal m = win.Average();
            decimal sd = SampleStd(win);
            decimal curLast = closes[k];
            if (curLast > 0) widths.Add((m + 2 * sd - (m - 2 * sd)) / curLast * 100m);
        }
        if (widths.Count < period) return lastWidthPct < Th.BbSqueezeWidthPct;

        decimal medW = Median(widths.TakeLast(Math.Min(recentWin, widths.Count)).ToArray());
        return medW > 0 && (lastWidthPct / medW) < 0.65m && lastWidthPct < 1.8m;
    }

    /// <summary>
    /// Seeded with the first value, with alpha = 2/(span+1), which is about 0.222 for span 8. The
    /// series must not be empty, since values[0] is read.
    /// </summary>
    static decimal[] Ema(IReadOnlyList<decimal> values, int span)
    {
        decimal alpha = 2m / (span + 1);
        var r = new decimal[values.Count];
        r[0] = values[0];
        for (int k = 1; k < values.Count; k++) r[k] = alpha * values[k] + (1 - alpha) * r[k - 1];
        return r;
    }

    /// <summary>
    /// Uses the n−1 denominator and a square root taken in double. Fewer than two values give 0.
    /// </summary>
    static decimal SampleStd(IReadOnlyList<decimal> values)
    {
        if (values.Count < 2) return 0;
        decimal mean = values.Average();
        decimal ss = 0;
        foreach (decimal v in values) { decimal d = v - mean; ss += d * d; }
        return (decimal)Math.Sqrt((double)(ss / (values.Count - 1)));
    }

    /// <summary>
    /// Sorts the array it is given in place, so callers pass fresh arrays. An empty array gives 0,
    /// and an even count averages the middle pair: [1,3,5,7] gives 4.
    /// </summary>
    static decimal Median(decimal[] values)
    {
        if (values.Length == 0) return 0;
        Array.Sort(values);
        int n = values.Length;
        return n % 2 == 0 ? (values[n / 2 - 1] + values[n / 2]) / 2m : values[n / 2];
    }

    /// <summary>Thresholds that define a wash / tape-pause signal.</summary>
    public static class WashRules
    {
        /// <summary>
        /// These properties read Th on every access, so changing a setting takes effect on the next
        /// check.
        /// </summary>
        public static decimal MinRelVolume => Th.WashMinRelVol;
        public static decimal MaxBodyOfRange => Th.WashMaxBodyOfRange;
        public static decimal MaxRangeAtr => Th.WashMaxRangeAtr;
        public static decimal MaxMoveAtr => Th.WashMaxMoveAtr;
        public const decimal MaxBodyAtr = 0.25m;
        public static int ConfirmBars => Th.WashConfirmBars;
        /// <summary>
        /// CheckWash returns no wash below this bar count.
        /// </summary>
        public const int MinBars = 16;
        /// <summary>
        /// VolumeLookback is the number of bars before the bar whose median volume BarWash compares with.
        /// </summary>
        public const int VolumeLookback = 25;
        /// <summary>
        /// Covers the last bar plus the two before it, so Confirmed is at most 3.
        /// </summary>
        public const int ConfirmWindow = 3;
    }

    /// <summary>
    /// Holds the last bar's wash metrics and the number of qualifying bars in the confirm window.
    /// </summary>
    public readonly record struct WashCheck(
        bool IsWash,
        decimal RelVolume,
        decimal BodyOfRange,
        decimal BodyAtr,
        decimal RangeAtr,
        decimal MoveAtr,
        int Confirmed)
    {
        /// <summary>
        /// BodyOfRange is formatted as a whole percent, and the other values to two decimals next
        /// to their limits.
        /// </summary>
        public string Describe() =>
            $"Rel vol {RelVolume:0.00}x (≥{WashRules.MinRelVolume}), " +
            $"range {RangeAtr:0.00} ATR (≤{WashRules.MaxRangeAtr}), " +
            $"move {MoveAtr:0.00} ATR (≤{WashRules.MaxMoveAtr}), " +
            $"body {BodyOfRange:P0} of range / {BodyAtr:0.00} ATR";
    }
}
