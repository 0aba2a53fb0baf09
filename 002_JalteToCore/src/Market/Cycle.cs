/*
 * Turns daily price bars into a cycle reading over days, weeks and months, and keeps the CSV files
 * that reading is built from. Bars are saved through a temporary file and read back with
 * HistoricalBars.ReadCsv, then passed to Analyze. Analyze sorts them, groups them into weekly and
 * monthly bars, and builds a CycleFrame for each timeframe from a simple moving average, swing
 * points and the latest price leg. It then adds a retracement zone, a pullback volume ratio, range
 * compression and an ATR ratio. RelativePct separately compares a stock's return with a
 * reference's return over matching dates.
 */
using System.Globalization;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;

namespace JalteTo.Core.Market;

public static class Cycle
{
    /// <summary>
    /// Minimum daily bars Analyze accepts. The weekly and monthly frames also need 8 weeks and 6
    /// months, so they can still be null above this count.
    /// </summary>
    public const int MinDailyBars = 30;
    public const string BarsFile = "daily_bars.csv";

    /// <summary>
    /// Each ticker has its own folder under dataRoot holding one bars file. The ticker is used as
    /// given, unlike RefPath, which trims and upper-cases it.
    /// </summary>
    public static string BarsPath(string dataRoot, string ticker) =>
        Path.Combine(dataRoot, ticker, BarsFile);

    /// <summary>Replaces the bars on disk in place: idempotent, the file is rewritten whole.</summary>
    public static void SaveBars(string dataRoot, string ticker, IReadOnlyList<HistoricalDailyBar> bars)
    {
        // Dates are written as yyyy-MM-dd and numbers in the invariant culture, so the file reads
        // back the same under any machine locale.
        var rows = bars.Select(b => (IReadOnlyList<string>)[
            b.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            b.Open.ToString(CultureInfo.InvariantCulture),
            b.High.ToString(CultureInfo.InvariantCulture),
            b.Low.ToString(CultureInfo.InvariantCulture),
            b.Close.ToString(CultureInfo.InvariantCulture),
            b.Volume.ToString(CultureInfo.InvariantCulture)]).ToList();
        var final = BarsPath(dataRoot, ticker);
        var temp = final + ".tmp";
        // The bars go to a .tmp sibling first and are then moved over the final name, so the old
        // file stays in place until the new one is fully written. Unlike SaveRefBars, no folder is
        // created here, so the ticker folder must already exist.
        SimpleCsv.Write(temp, ["Date", "Open", "High", "Low", "Close", "Volume"], rows);
        File.Move(temp, final, overwrite: true);
    }

    /// <summary>
    /// All reference files share one Historical/cycle folder. The symbol is trimmed and
    /// upper-cased, so " abc " and "ABC" map to the same file.
    /// </summary>
    public static string RefPath(string dataRoot, string symbol) =>
        Path.Combine(dataRoot, "Historical", "cycle", symbol.Trim().ToUpperInvariant() + "_daily_bars.csv");

    /// <summary>Writes a reference symbol's bars, creating the folder when needed; the file is rewritten whole.</summary>
    public static void SaveRefBars(string dataRoot, string symbol, IReadOnlyList<HistoricalDailyBar> bars)
    {
        var final = RefPath(dataRoot, symbol);
        // RefPath always adds folders, so GetDirectoryName has a value here.
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        var rows = bars.Select(b => (IReadOnlyList<string>)[
            b.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            b.Open.ToString(CultureInfo.InvariantCulture),
            b.High.ToString(CultureInfo.InvariantCulture),
            b.Low.ToString(CultureInfo.InvariantCulture),
            b.Close.ToString(CultureInfo.InvariantCulture),
            b.Volume.ToString(CultureInfo.InvariantCulture)]).ToList();
        var temp = final + ".tmp";
        SimpleCsv.Write(temp, ["Date", "Open", "High", "Low", "Close", "Volume"], rows);
        File.Move(temp, final, overwrite: true);
    }

    /// <summary>The stock's return over the last <paramref name="bars"/> bars minus the
    /// reference's return over the same dates, in percentage points.</summary>
    public static decimal? RelativePct(
        IReadOnlyList<HistoricalDailyBar> stock, IReadOnlyList<HistoricalDailyBar> reference, int bars = 65)
    {
        // With the default of 65, both lists need at least 66 entries, because the start bar sits
        // 65 bars before the last one.
        if (stock.Count <= bars || reference.Count <= bars)
            return null;
        var stockStart = stock[^(bars + 1)];
        // Reference closes are keyed by calendar date so the stock's start and end days can be
        // matched, and a missing date at either end gives null. ToDictionary throws if two
        // reference bars share a date.
        var byDate = reference.ToDictionary(b => b.Date.Date, b => b.Close);
        if (!byDate.TryGetValue(stockStart.Date.Date, out var refStart) ||
            !byDate.TryGetValue(stock[^1].Date.Date, out var refEnd) ||
            stockStart.Close <= 0 || refStart <= 0)
            return null;
        // Example: a stock close going from 10 to 12 is 1.2 and a reference going from 100 to 105
        // is 1.05, so (1.2 - 1.05) * 100 = 15.0 points.
        return Math.Round(
            (stock[^1].Close / stockStart.Close - refEnd / refStart) * 100, 1);
    }

    /// <summary>The locally cached bars; an empty list when there is no file (yet).</summary>
    public static IReadOnlyList<HistoricalDailyBar> LoadBars(string dataRoot, string ticker)
    {
        // A missing file and an I/O or access error both give an empty list, so callers cannot
        // tell them apart; other exceptions propagate.
        try
        {
            var path = BarsPath(dataRoot, ticker);
            return File.Exists(path) ? HistoricalBars.ReadCsv(path) : Array.Empty<HistoricalDailyBar>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<HistoricalDailyBar>();
        }
    }

    public static IReadOnlyList<HistoricalDailyBar> Group(
        IReadOnlyList<HistoricalDailyBar> daily, bool monthly)
    {
        var bars = new List<HistoricalDailyBar>();
        // Sorting first makes g[0] the period's first bar and g[^1] its last, which supply the
        // open and the close. Weekly keys step back to Monday: (DayOfWeek + 6) % 7 is 0 for Monday
        // and 6 for Sunday, so a Wednesday moves back 2 days.
        foreach (var group in daily.OrderBy(b => b.Date)
                     .GroupBy(b => monthly ? new DateTime(b.Date.Year, b.Date.Month, 1)
                                           : b.Date.Date.AddDays(-(((int)b.Date.DayOfWeek + 6) % 7))))
        {
            var g = group.ToList();
            // The grouped bar is dated by its key, the first of the month or the Monday, even when
            // no trading happened on that day.
            bars.Add(new HistoricalDailyBar(
                group.Key, g[0].Open, g.Max(b => b.High), g.Min(b => b.Low),
                g[^1].Close, g.Sum(b => b.Volume)));
        }
        return bars;
    }

    /// <summary>A reference symbol's cycle (the market or a sector) from its saved bars, using only
    /// days before <paramref name="before"/> when given; null without a file or enough bars.</summary>
    public static CycleInfo? AnalyzeRef(string dataRoot, string symbol, DateOnly? before)
    {
        try
        {
            var path = RefPath(dataRoot, symbol);
            if (!File.Exists(path)) return null;
            var bars = HistoricalBars.ReadCsv(path);
            // The cut is exclusive, so a bar dated on the before day itself is dropped.
            // MinDailyBars must still be left after the cut.
            return Analyze(before is { } cut ? bars.Where(b => DateOnly.FromDateTime(b.Date) < cut).ToList() : bars);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Days, weeks and months from daily bars; null when there are too few bars.
    /// </summary>
    public static CycleInfo? Analyze(IReadOnlyList<HistoricalDailyBar> daily)
    {
        if (daily == null || daily.Count < MinDailyBars)
            return null;

        // This is a sorted copy, and every later index, including the swing indexes inside each
        // frame, refers to this order.
        var bars = daily.OrderBy(b => b.Date).ToList();
        // The days frame shows the last 60 bars only; the average is still computed
        // over all of them.
        var days = Frame("Days", bars.Skip(Math.Max(0, bars.Count - 60)).ToList(), 20, bars);
        // These are weekly bars from Group. The weekly frame needs 8 of them, shows the last 26
        // and uses a 10-bar average computed over all of them.
        var monthGroups = Group(bars, monthly: false);
        var weeks = monthGroups.Count >= 8
            ? Frame("Weeks", monthGroups.Skip(Math.Max(0, monthGroups.Count - 26)).ToList(), 10, monthGroups)
            : null;
        var monthly = Group(bars, monthly: true);
        // The monthly frame needs 6 months, shows the last 24 and uses a 10-month average.
        var months = monthly.Count >= 6
            ? Frame("Months", monthly.Skip(Math.Max(0, monthly.Count - 24)).ToList(), 10, monthly)
            : null;

        var atrFast = Atr(bars, 5);
        var atrSlow = Atr(bars, 20);
        // Fast ATR over slow ATR: 1.5 over 2.0 gives 0.75, meaning the last 5 bars were quieter
        // than the last 20. The ratio is null when the slow ATR is zero.
        decimal? rangeRatio = atrFast is { } fast && atrSlow is > 0m ? Math.Round(fast / atrSlow.Value, 2) : null;
        var downswings = days.Swings.Where(s => !s.High).ToList();
        var upswings = days.Swings.Where(s => s.High).ToList();
        // Only the two most recent swing lows and highs among the 60 shown daily bars are
        // compared, and HigherLow and LowerHigh can both be set at once.
        var higherLow = downswings.Count >= 2 && downswings[^1].Price > downswings[^2].Price
            ? downswings[^1].Price : (decimal?)null;
        var lowerHigh = upswings.Count >= 2 && upswings[^1].Price < upswings[^2].Price
            ? upswings[^1].Price : (decimal?)null;
        // The zone comes from the weekly frame when there is one, else from the daily.
        decimal? zoneLow = null, zoneHigh = null;
        var zoneUp = true;
        var cycleFrame = weeks ?? days;
        // Example for a leg from 100 up to 120: retraceLeg is 20, which gives a = 112.36 and b =
        // 107.64, so the zone is 107.64 to 112.36 and ZoneUp is true. A leg from 120 down to 100
        // gives the same zone with ZoneUp false. Without a leg, the zone stays null and ZoneUp
        // stays true.
        if (cycleFrame.LegFrom is { } legFrom && cycleFrame.LegTo is { } legTo && legFrom != legTo)
        {
            // correction of the leg: 38.2%-61.8% retracement
            var retraceLeg = legTo - legFrom;
            var a = legTo - retraceLeg * 0.382m;
            var b = legTo - retraceLeg * 0.618m;
            zoneLow = Math.Round(Math.Min(a, b), 4);
            zoneHigh = Math.Round(Math.Max(a, b), 4);
            zoneUp = retraceLeg > 0;
        }
        // Average volume after the leg against average volume during the leg.
        decimal? pullbackVolumeRatio = null;
        var pbFrame = weeks ?? days;
        // A leg with at least one bar after its end is needed. legBars are the bars after the leg
        // start through the leg end, and pbBars are everything after the leg end.
        if (pbFrame.LegFromIndex >= 0 && pbFrame.LegToIndex > pbFrame.LegFromIndex &&
            pbFrame.LegToIndex < pbFrame.Bars.Count - 1)
        {
            var legBars = pbFrame.Bars.Skip(pbFrame.LegFromIndex + 1)
                .Take(pbFrame.LegToIndex - pbFrame.LegFromIndex).ToList();
            var pbBars = pbFrame.Bars.Skip(pbFrame.LegToIndex + 1).ToList();
            // On the weekly frame, the latest week is left out of the pullback average whenever at
            // least one other pullback week remains.
            if (pbBars.Count > 1 && ReferenceEquals(pbFrame, weeks))
                pbBars.RemoveAt(pbBars.Count - 1);
            var legVol = legBars.Count > 0 ? legBars.Average(b => b.Volume) : 0m;
            var pbVol = pbBars.Count > 0 ? pbBars.Average(b => b.Volume) : 0m;
            // Example: a pullback average of 500 against a leg average of 1000 gives 0.5. A zero
            // average on either side leaves the ratio null.
            if (legVol > 0 && pbVol > 0)
                pullbackVolumeRatio = Math.Round(pbVol / legVol, 2);
        }
        string? compressionKind = null;
        if (bars.Count >= 7)
        {
            var last = bars[^1];
            var range = last.High - last.Low;
            // NR7 means the last bar's high-low range is no wider than that of any of the last 7
            // bars, itself included, so ties count. NR7 takes precedence over an inside day, which
            // needs the last bar to sit within the previous bar's high and low.
            var isNr7 = bars.Skip(bars.Count - 7).All(b => b.High - b.Low >= range);
            var prior = bars[^2];
            if (isNr7) compressionKind = "NR7";
            else if (last.High <= prior.High && last.Low >= prior.Low) compressionKind = "inside day";
        }
        // AsOf, PrevHigh and PrevLow all come from the latest daily bar.
        return new CycleInfo
        {
            PullbackVolumeRatio = pullbackVolumeRatio,
            Compression = compressionKind != null,
            CompressionKind = compressionKind,
            DailyBars = bars,
            Months = months,
            Weeks = weeks,
            Days = days,
            AsOf = DateOnly.FromDateTime(bars[^1].Date),
            RangeRatio = rangeRatio,
            PrevHigh = bars[^1].High,
            PrevLow = bars[^1].Low,
            HigherLow = higherLow,
            LowerHigh = lowerHigh,
            ZoneLow = zoneLow,
            ZoneHigh = zoneHigh,
            ZoneUp = zoneUp
        };
    }

    /// <summary>
    /// The result is a simple average of the true ranges of the last period bars, each measured
    /// against the previous close. The first bar has no previous close and is never included, so 2
    /// bars give one range. A period of 0 or less leaves the list empty and returns null.
    /// </summary>
    public static decimal? Atr(IReadOnlyList<HistoricalDailyBar> bars, int period)
    {
        if (bars.Count < 2) return null;
        var trueRanges = new List<decimal>();
        for (var i = Math.Max(1, bars.Count - period); i < bars.Count; i++)
        {
            var prevClose = bars[i - 1].Close;
            trueRanges.Add(Math.Max(bars[i].High - bars[i].Low,
                Math.Max(Math.Abs(bars[i].High - prevClose), Math.Abs(bars[i].Low - prevClose))));
        }
        return trueRanges.Count == 0 ? null : trueRanges.Average();
    }


    /// <summary>
    /// skipLast drops that many newest bars first, which lets Frame compare the average with the
    /// one from 3 bars earlier. When fewer bars remain than period, all remaining bars are
    /// averaged; the result is null when none remain.
    /// </summary>
    private static decimal? Sma(IReadOnlyList<HistoricalDailyBar> bars, int period, int skipLast = 0)
    {
        var end = bars.Count - skipLast;
        if (end <= 0) return null;
        var n = Math.Min(period, end);
        // Average of closes.
        return bars.Skip(end - n).Take(n).Average(b => b.Close);
    }

    /// <summary>Swing highs and lows: a bar whose high (low) is beyond those of the
    /// <c>width</c> bars on each side, with its bar index.</summary>
    public static IReadOnlyList<CycleSwing> Swings(IReadOnlyList<HistoricalDailyBar> bars, int width = 2)
    {
        var swings = new List<CycleSwing>();
        for (var i = width; i < bars.Count - width; i++)
        {
            var isHigh = true;
            var isLow = true;
            for (var k = 1; k <= width; k++)
            {
                // Left neighbours may equal the candidate, but right neighbours must be strictly
                // beyond it, so in a run of equal highs or lows only the rightmost bar can
                // qualify. The first and last width bars never qualify, and a bar can be both a
                // high and a low.
                if (bars[i - k].High > bars[i].High || bars[i + k].High >= bars[i].High)
                    isHigh = false;
                if (bars[i - k].Low < bars[i].Low || bars[i + k].Low <= bars[i].Low)
                    isLow = false;
            }
            if (isHigh) swings.Add(new CycleSwing(i, bars[i].High, true));
            if (isLow) swings.Add(new CycleSwing(i, bars[i].Low, false));
        }
        return swings;
    }

    static readonly object RefGate = new();
    static readonly Dictionary<string, (DateTime Fetched, CycleInfo? Info)> RefCache = new(StringComparer.OrdinalIgnoreCase);

    static CycleFrame Frame(
        string name, List<HistoricalDailyBar> shown,
        int period, IReadOnlyList<HistoricalDailyBar> all)
    {
        // The averages and the ATR use all bars, while swings use only the shown tail. Shown ends
        // with the same bar as all, so last is also the final shown close.
        var avg = Sma(all, period);
        var avgPrev = Sma(all, period, 3);
        // The average must move more than 0.2% over 3 bars: with 100 three bars earlier, rising
        // needs more than 100.2 and falling needs less than 99.8.
        var rising = avg is { } a && avgPrev is { } p && a > p * 1.002m;
        var falling = avg is { } a2 && avgPrev is { } p2 && a2 < p2 * 0.998m;
        var atr = Atr(all, 14);
        var last = all[^1].Close;
        var swings = Swings(shown);
        var highs = swings.Where(s => s.High).ToList();
        var lows = swings.Where(s => !s.High).ToList();
        var higherHighs = highs.Count >= 2 && highs[^1].Price > highs[^2].Price;
        var higherLows = lows.Count >= 2 && lows[^1].Price > lows[^2].Price;
        var lowerHighs = highs.Count >= 2 && highs[^1].Price < highs[^2].Price;
        var lowerLows = lows.Count >= 2 && lows[^1].Price < lows[^2].Price;
        // A rising average reads as up; otherwise rising highs and lows with the close above the average.
        var up = rising || (higherHighs && higherLows && avg is { } upAvg && last > upAvg);
        var down = !up && (falling || (lowerHighs && lowerLows && avg is { } downAvg && last < downAvg));

        decimal? legFrom = null, legTo = null, retrace = null;
        int legFromIndex = -1, legToIndex = -1;
        var trend = CycleTrend.Sideways;
        if (up)
        {
            // The leg ends at the highest high shown, at its latest occurrence, and starts at the
            // last swing low before it. A swing that isn't found has a Price of 0, so the fallback
            // is the lowest low among the bars before the top, or the first bar when the top is
            // first.
            var top = shown.Count > 0 ? shown.Max(b => b.High) : last;
            var topIndex = shown.FindLastIndex(b => b.High == top);
            var swingLow = lows.LastOrDefault(s => s.Index < topIndex);
            var from = swingLow.Price > 0m
                ? swingLow.Price
                : shown.Take(Math.Max(1, topIndex)).DefaultIfEmpty(shown[0]).Min(b => b.Low);
            legFrom = from;
            legTo = top;
            legFromIndex = swingLow.Price > 0m ? swingLow.Index : shown.FindIndex(b => b.Low == from);
            legToIndex = topIndex;
            // Example: a leg from 100 to a top of 120 with a last close of 114 gives a retrace of
            // 0.3, so the trend is PullbackUp, or Broken if the close were below 100. Under 0.2,
            // the trend is Up only when the close is at or above the average. A flat leg leaves
            // retrace null and falls through to that average test.
            retrace = top > from ? Math.Round((top - last) / (top - from), 3) : null;
            trend = retrace >= 0.2m ? (last < from ? CycleTrend.Broken : CycleTrend.PullbackUp)
                : avg is { } upTrendAvg && last >= upTrendAvg ? CycleTrend.Up
                : CycleTrend.PullbackUp;
        }
        else if (down)
        {
            // This mirrors the up case: the leg runs from the last swing high before the lowest
            // low down to that low.
            var bottom = shown.Count > 0 ? shown.Min(b => b.Low) : last;
            var bottomIndex = shown.FindLastIndex(b => b.Low == bottom);
            var swingHigh = highs.LastOrDefault(s => s.Index < bottomIndex);
            var from = swingHigh.Price > 0m
                ? swingHigh.Price
                : shown.Take(Math.Max(1, bottomIndex)).DefaultIfEmpty(shown[0]).Max(b => b.High);
            legFrom = from;
            legTo = bottom;
            legFromIndex = swingHigh.Price > 0m ? swingHigh.Index : shown.FindIndex(b => b.High == from);
            legToIndex = bottomIndex;
            retrace = from > bottom ? Math.Round((last - bottom) / (from - bottom), 3) : null;
            // When 0.2 or more of the drop has been recovered, a close above the leg start is
            // Reclaim and anything else is BounceDown. Under 0.2, Down needs the close at or below
            // the average.
            trend = retrace >= 0.2m ? (last > from ? CycleTrend.Reclaim : CycleTrend.BounceDown)
                : avg is { } downTrendAvg && last <= downTrendAvg ? CycleTrend.Down
                : CycleTrend.BounceDown;
        }
        // StretchAtr is the distance from the average in ATRs: a close of 110, an average of 100
        // and an ATR of 4 give 2.5.
        return new CycleFrame
        {
            Name = name,
            Bars = shown,
            AvgPeriod = period,
            Trend = trend,
            Avg = avg is { } mAvg ? Math.Round(mAvg, 4) : null,
            AvgRising = rising,
            AvgFalling = falling,
            Atr = atr is { } mAtr ? Math.Round(mAtr, 4) : null,
            Swings = swings,
            LegFrom = legFrom,
            LegTo = legTo,
            LegFromIndex = legFromIndex,
            LegToIndex = legToIndex,
            Retrace = retrace,
            StretchAtr = avg is { } sAvg && atr is > 0m ? Math.Round((last - sAvg) / atr.Value, 2) : null
        };
    }
}
