/*
 * Holds the fixed list of threshold definitions and a case-insensitive lookup into it. Thresholds
 * uses that lookup in two ways: FromValues drops keys it cannot match, clamps the rest to the
 * entry's Min and Max, and keeps only values that differ from its Default, while Get falls back to
 * that Default when no override is stored. Th reads each value by key through Thresholds.Current
 * and casts the bar counts to int, so every key Th names needs a matching entry here.
 */
namespace JalteTo.Core.Settings;

/// <summary>
/// Every tunable threshold with its default and bounds. Keys are stored in thresholds.json and
/// shared payloads, so renaming one orphans saved values.
/// </summary>
public static class ThresholdCatalog
{
    /// <summary>
    /// Each entry holds a key, a group and a label, then the numbers Thresholds treats as Default,
    /// Min and Max, a step and a unit. After those come a description, the effect of lowering and
    /// then of raising the value, and where the value is read. For example, lowering vs.spikeRatio
    /// toward its 1.5 floor makes more bars read as spikes. Bar-count entries such as
    /// wash.confirmBars (1 to 3) and rs.minBars (15 to 60) use a step of 1 because Th truncates
    /// them to int.
    /// </summary>
    public static readonly ThresholdDef[] All =
    [
        new("vs.spikeRatio", "Volume surge", "Spike ratio", 2.5m, 1.5m, 6m, 0.05m, "×",
            "Current slice volume over the median that paints VS bright red.", "More bars read as spikes.", "Only extreme volume reads as a spike.", "VS chip, vs_spike condition"),
        new("av.minRelVol", "Volume surge", "Absorption volume", 2.0m, 1.2m, 5m, 0.05m, "×",
            "Volume of the latest bar over the median of earlier bars needed for absorption (AV).", "Absorption shows more often.", "Absorption needs heavier volume.", "VS chip (AV), AM slot"),
        new("bb.breakBuffer", "Bollinger", "Break buffer", 0.10m, 0m, 1m, 0.01m, "$",
            "How far past a band the close must be to count as a break.", "Breaks fire on smaller pokes.", "Breaks need a clear close beyond the band.", "BB chip"),
        new("bb.squeezeWidthPct", "Bollinger", "Squeeze width", 0.95m, 0.2m, 3m, 0.05m, "%",
            "Band width as a percent of price under which the bands read as a squeeze (early in the day).", "Fewer squeezes.", "More squeezes.", "BB chip"),
        new("fr.bandAtr", "Failed retail", "VWAP band", 0.65m, 0.2m, 2m, 0.05m, "ATR",
            "How close to VWAP the last two closes must sit for failed retail.", "FR needs price pinned to VWAP.", "FR fires further from VWAP.", "BB chip (FR), MP1 slot"),
        new("pre.maxDistAtr", "Moving averages", "PRE distance", 0.15m, 0.05m, 1m, 0.01m, "ATR",
            "Largest distance from VWAP for a PRE↑ / PRE↓ reading.", "PRE only right at VWAP.", "PRE further from VWAP.", "SM chip (PRE)"),
        new("wash.minRelVol", "Wash", "Wash volume", 2.3m, 1.2m, 6m, 0.05m, "×",
            "Volume over the median of the prior 25 bars a wash bar needs.", "More washes.", "Washes need heavier volume.", "WM chip (W / T)"),
        new("wash.maxBodyOfRange", "Wash", "Wash body", 0.35m, 0.05m, 1m, 0.01m, "of range",
            "Largest body, as a share of the bar's range, for a wash bar.", "Only tiny bodies count.", "Bigger bodies count.", "WM chip"),
        new("wash.maxRangeAtr", "Wash", "Wash range", 1.0m, 0.2m, 3m, 0.05m, "ATR",
            "Largest bar range for a wash bar.", "Only narrow bars count.", "Wider bars count.", "WM chip"),
        new("wash.maxMoveAtr", "Wash", "Wash move", 0.3m, 0.05m, 2m, 0.05m, "ATR",
            "Largest close-to-close move for a wash bar.", "Only flat bars count.", "Bigger moves count.", "WM chip"),
        new("wash.confirmBars", "Wash", "Wash bars", 1m, 1m, 3m, 1m, "bars",
            "Wash bars needed among the last three.", "A single bar is enough.", "Needs repeated washes.", "WM chip"),
        new("icon.bagholderPct", "Icons", "Bagholder distance", 1.0m, 0.1m, 5m, 0.1m, "%",
            "How far under VWAP a failed-retail price must be for the bagholder icon.", "Bagholder shows sooner.", "Only deep drops show it.", "SP1 slot"),
        new("icon.nearLevelPct", "Icons", "Near level", 0.35m, 0.05m, 2m, 0.01m, "%",
            "How close to VAL / VAH counts as near.", "Only tight touches count.", "Looser touches count.", "SP1, SP2, MP1 slots"),
        new("icon.rejectRelVol", "Icons", "Rejection volume", 1.5m, 0.5m, 5m, 0.05m, "×",
            "Relative volume a break through VAL needs to read as a strong rejection.", "More rejections.", "Rejections need heavy volume.", "SP1 slot"),
        new("wr.overbought", "Williams %R", "Overbought", -20m, -50m, 0m, 1m, "",
            "Williams %R at or above which the ticker is overbought.", "Overbought more often.", "Only extreme highs.", "WR square, wr_overbought condition"),
        new("wr.oversold", "Williams %R", "Oversold", -80m, -100m, -50m, 1m, "",
            "Williams %R at or below which the ticker is oversold.", "Only extreme lows.", "Oversold more often.", "WR square, wr_oversold condition"),
        new("wr.minBars", "Williams %R", "Session-slice bars needed", 6m, 6m, 30m, 1m, "bars",
            "Slice bars the session needs before %R shows.", "Shows earlier, noisier.", "Shows later, steadier.", "WR square"),
        new("rs.minBars", "RSI", "Session-slice bars needed", 15m, 15m, 60m, 1m, "bars",
            "Slice bars the session needs before the live RSI shows.", "Shows earlier.", "Shows later.", "RS chip, RS setups"),
        new("en.timeoutBars", "Engulf", "EN timeout", 12m, 3m, 60m, 1m, "bars",
            "Bars after the engulf in which P2 must print before the pattern clears.", "Patterns clear sooner.", "Patterns wait longer.", "EN, P1, P2 pills"),
        new("sr.leading", "Filters", "SR leading", 1.08m, 0.5m, 2m, 0.01m, "×",
            "Sector relative strength above which a ticker counts as leading.", "More tickers lead.", "Fewer tickers lead.", "sr_leading condition"),
        new("c1.high", "Filters", "C1 high correlation", 0.7m, 0m, 1m, 0.05m, "",
            "Correlation with the S&P 500 above which C1 counts as high.", "More tickers qualify.", "Only tight followers qualify.", "c1_high condition"),
        new("c3.lowBeta", "Filters", "C3 low beta", 0.8m, 0m, 2m, 0.05m, "",
            "Beta below which C3 counts as low.", "Fewer tickers qualify.", "More tickers qualify.", "c3_low_beta condition"),
    ];

    /// <summary>
    /// Returns the first entry whose key matches, ignoring case, or null when none does. FromValues
    /// then stores def.Key rather than the caller's spelling, so a file key "VS.SPIKERATIO" is
    /// saved back as "vs.spikeRatio". With no match, FromValues skips the value and Get returns 0.
    /// </summary>
    public static ThresholdDef? Find(string key) =>
        All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
}
