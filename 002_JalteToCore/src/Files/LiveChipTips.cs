/*
 * Builds the encoded hover cards for the chips. Live seeds each live card with its id, a display
 * title and a Live cadence, then each public method adds rows, coloured swatches and notes before
 * encoding. The file-fed RS, SM and BR chips instead take a multi-line text tip from FileColors.
 * FileFed splits that text into a title and note lines and, for daily data backed by a file,
 * stamps when it was built and whether it is stale.
 */
using System.Globalization;
using JalteTo.Core.Display;

namespace JalteTo.Core.Files;

/// <summary>
/// Hover tips for the live session chips (VS, BB, WM, FR, PRE, the pattern pills) and the
/// file-fed SM / RS / BR chips, as encoded <see cref="ChipTip"/> cards.
/// </summary>
public static class LiveChipTips
{
    /// <summary>
    /// When no note is given, the default cadence note says the chip is recalculated on each
    /// session-slice bar.
    /// </summary>
    private static ChipTip Live(string id, string title, string? note = null) =>
        new ChipTip { ChipId = id, Title = IndicatorHelp.DisplayTitle(title), Cadence = ChipCadence.Live, CadenceNote = note ?? "Session-slice bars · recalculated on each bar" };

    /// <summary>
    /// Uses the invariant culture so decimals always use a dot separator; for example, 1.5 becomes
    /// "1.50".
    /// </summary>
    private static string N(decimal v, string format = "0.00") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>The chip still needs bars: have of need so far.</summary>
    public static string Waiting(string code, string name, int have, int need, string? extra = null) =>
        Live(code, code + " " + name).Badge("WAITING", ChipTip.HexMuted)
            .Row("Bars", $"{have} of {need}")
            .Note($"Waiting for {need} slice bars — {have} so far today.")
            .Note(extra ?? "").Encode();

    /// <summary>No session math yet for a live chip.</summary>
    public static string Pending(string id) => FileColors.SessionPendingTip(id);

    /// <summary>
    /// Distance is measured in ATRs, and a dash stands in when the ATR is zero; for example, last
    /// 101, VWAP 100 and ATR 2 give "0.50 ATR".
    /// </summary>
    public static string Pre(bool up, decimal last, decimal vwap, decimal atr) =>
        Live("SM", "SM PRE setup")
            .Row("Reading", up ? "PRE↑ — just under VWAP" : "PRE↓ — at or over VWAP", up ? "#90EE90" : "#FFAA66")
            .Row("Last", N(last)).Row("VWAP", N(vwap))
            .Row("Distance", atr > 0 ? N(Math.Abs(last - vwap) / atr) + " ATR" : "—")
            .Encode();

    public static string Vs(decimal freq, string fill, string reading, decimal red, decimal orange, decimal calm,
        decimal spikeRatio, int easternHour, string? abs)
    {
        var tip = Live("VS", "VS Volume surge")
            .Row("Reading", reading, fill)
            .Row("Rel volume", N(freq) + "×")
            .Row("Absorption", abs ?? "");
        // The spike swatch lights only when the volume ratio reaches the spike ratio and there is
        // no absorption text, so it can light together with the heavy swatch. The other four light
        // only on an exact reading match.
        tip.Swatch("#FF0000", $"≥ {N(spikeRatio)}× spike", freq >= spikeRatio && abs is null);
        tip.Swatch("#FF6666", $"≥ {N(red)}× heavy", reading == "Heavy");
        tip.Swatch("#FFAA66", $"≥ {N(orange)}× elevated", reading == "Elevated");
        tip.Swatch("#FCFFA4", "Normal", reading == "Normal");
        tip.Swatch("#77DD77", $"≤ {N(calm)}× calm", reading == "Calm");
        return tip.Note($"Bands for hour {easternHour} ET.").Encode();
    }

    public static string Bb(string reading, string fill, decimal last, decimal upper, decimal lower, decimal widthPct, bool enough) =>
        Live("BB", "BB Bollinger bands")
            .Row("Reading", reading, fill)
            .Row("Last", N(last)).Row("Upper", N(upper)).Row("Lower", N(lower))
            .Row("Width", N(widthPct) + "%")
            .Note(enough ? "" : "Fewer than 50 bars — squeeze uses the fixed width threshold.")
            .Encode();

    /// <summary>
    /// The body is shown as a whole percent of the bar's range; for example, 0.35 becomes "35%".
    /// </summary>
    public static string Wash(bool failedRetail, decimal relVolume, decimal rangeAtr, decimal moveAtr, decimal bodyOfRange,
        decimal bodyAtr, int confirmed, decimal minRelVolume, decimal maxRangeAtr, decimal maxMoveAtr) =>
        Live("WM", "WM Wash / MACD")
            .Row("Reading", failedRetail ? "T — wash plus failed retail" : "W — heavy volume, no result", "#FF0000")
            .Row("Rel volume", $"{N(relVolume)}× (≥ {N(minRelVolume)})")
            .Row("Range", $"{N(rangeAtr)} ATR (≤ {N(maxRangeAtr)})")
            .Row("Move", $"{N(moveAtr)} ATR (≤ {N(maxMoveAtr)})")
            .Row("Body", $"{N(bodyOfRange * 100m, "0")}% of range · {N(bodyAtr)} ATR")
            .Row("Wash bars", confirmed.ToString(CultureInfo.InvariantCulture) + " of the last 3")
            .Encode();

    /// <summary>
    /// A histogram of zero counts as under the signal.
    /// </summary>
    public static string Macd(decimal line, decimal signal, decimal hist, string fill) =>
        Live("WM", "WM Wash / MACD")
            .Row("Reading", hist > 0 ? "MACD over signal" : "MACD under signal", fill)
            .Row("MACD 8/17", N(line, "0.000")).Row("Signal 9", N(signal, "0.000")).Row("Histogram", N(hist, "0.000"))
            .Encode();

    /// <summary>
    /// Failed retail is shown on the BB chip, under the BB id.
    /// </summary>
    public static string Fr(decimal atrDist, decimal relVolume) =>
        Live("BB", "BB Failed retail")
            .Row("Reading", "FR — failed retail near VWAP", "#FF0000")
            .Row("From VWAP", N(atrDist) + " ATR").Row("Rel volume", N(relVolume) + "×")
            .Encode();

    /// <summary>
    /// The title is the first line of the pattern's FileColors tip, and the pills' own tip becomes
    /// the note.
    /// </summary>
    public static string Pattern(string id, PatternPills pills) =>
        Live(id, FileColors.PatternTip(id, pills).Split('\n')[0]).Note(pills.Tip).Encode();

    /// <summary>
    /// The prior value is appended as an extra text line, so FileFed turns it into a note after the
    /// card text.
    /// </summary>
    public static string Rsi(decimal? rsi, decimal? prev, int have, bool live, string? source, DateTime? at = null, string? file = null) =>
        FileFed("RS", FileColors.RsiTip(rsi, have) + (prev is { } p ? $"\nPrior: {N(p, "0.0")}" : ""), live, source, at, file);

    public static string Sma(decimal? last, decimal? sma20, decimal? sma200, DateTime? at, string? file) =>
        FileFed("SM", FileColors.SmaTip(last, sma20, sma200), false, null, at, file);

    public static string Breakout(decimal? s1, decimal? s2, decimal? fib, DateTime? at, string? file) =>
        FileFed("BR", FileColors.BreakoutTip(s1, s2, fib), false, null, at, file);

    /// <summary>
    /// The first line becomes the title as it stands, without going through
    /// IndicatorHelp.DisplayTitle as Live titles do.
    /// </summary>
    private static string FileFed(string id, string text, bool live, string? source, DateTime? at, string? file)
    {
        var lines = text.Split('\n');
        var tip = new ChipTip { ChipId = id, Title = lines[0], Cadence = live ? ChipCadence.Live : ChipCadence.Daily };
        // Live cards get only a cadence note; daily cards get built and stale stamps only when a
        // file is named, and get neither otherwise.
        if (live) tip.CadenceNote = source ?? "Session-slice bars";
        else if (file is not null)
        {
            tip.Updated = ChipTip.BuiltLine(ChipCadence.Daily, at, file);
            tip.Stale = ChipTip.StaleFor(ChipCadence.Daily, at);
        }
        // Every line after the title becomes its own note, in order.
        foreach (var line in lines.Skip(1)) tip.Note(line);
        return tip.Encode();
    }
}
