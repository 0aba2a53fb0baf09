/*
 * Holds a fixed, ordered table of swing entry indicators and answers questions about it by id:
 * lookup, default conditions, human labels, a compact settings read-back and range clamping of
 * loaded conditions. Items is built once and then indexed into ById with case-insensitive ids.
 * Known checks ById directly, while Create, Label, Settings and Clamp go through Find. Describe
 * joins Label and Settings into one line, and Settings relies on Num and X for invariant-culture
 * number text. Apart from type initialisation, the only thing changed here is the SwingCondition
 * passed to Clamp, which is edited in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTo.Core.Swing;

/// <summary>
/// The catalogue of entry conditions a swing strategy can be built from: trend, momentum,
/// volatility, volume, structure and relative strength. Each entry carries its default
/// timeframe, its default parameters and the ranges those parameters may take; which bar
/// is being checked lives on the condition itself (<see cref="SwingCondition.Tf"/>).
/// </summary>
public static class SwingCatalog
{
    /// <summary>
    /// Group names in the order their sections appear in Items; each entry's group argument uses
    /// one of these exact strings.
    /// </summary>
    public static readonly string[] Groups =
        { "Trend", "Momentum", "Volatility", "Volume", "Structure", "Relative strength" };

    // Fixed indicator windows — "standard" readings that line up with TradingView.

    private static SwingParam P(string key, string label, decimal min, decimal max, decimal step, string unit)
        => new(key, label, min, max, step, unit);

    /// <summary>
    /// Shorthand constructor for one table entry. Arguments are written with the help text before
    /// the two optional market flags, and are passed on with help moved to the end. n, a and b are
    /// the default N, A and B values, with 0 where the entry does not use that slot.
    /// </summary>
    private static SwingIndicator I(string id, string label, string group, string glyph, SwingTf tf,
        int n, decimal a, decimal b, SwingParam[] ps, bool touch, string help,
        bool cryptoOnly = false, bool stocksOnly = false)
        => new(id, label, group, glyph, tf, n, a, b, ps, touch, cryptoOnly, stocksOnly, help);

    /// <summary>
    /// The same array as Items, exposed as a read-only list; iteration follows table order, section
    /// by section.
    /// </summary>
    public static IReadOnlyList<SwingIndicator> All => Items;

    /// <summary>
    /// Each entry lists only the parameters its condition reads, keyed "N", "A" or "B" to match the
    /// SwingCondition fields; Clamp and Settings both depend on those three keys. Unused slots get
    /// a default of 0: rsi_between uses no N and takes A = 45, B = 65. Ids must stay unique when
    /// case is ignored.
    /// </summary>
    private static readonly SwingIndicator[] Items = new[]
    {
        // ── Trend ─────────────────────────────────────────────────────────────────────────
        I("above_sma", "Above SMA", "Trend", "↗", SwingTf.D1, 50, 0, 0, new[]
        { P("N", "SMA period", 5, 200, 1, "bars") }, false,
          "The bar closes above its simple moving average."),
        I("below_sma", "Below SMA", "Trend", "↘", SwingTf.D1, 50, 0, 0, new[]
        { P("N", "SMA period", 5, 200, 1, "bars") }, false,
          "The bar closes below its simple moving average."),
        I("sma_cross_up", "SMA cross up", "Trend", "✕", SwingTf.D1, 50, 20, 0, new[]
        { P("A", "Fast SMA", 5, 100, 1, "bars"), P("N", "Slow SMA", 10, 250, 1, "bars") }, false,
          "The fast SMA crossed above the slow SMA within the last 3 bars and is still above it."),
        I("sma_cross_down", "SMA cross down", "Trend", "✕", SwingTf.D1, 50, 20, 0, new[]
        { P("A", "Fast SMA", 5, 100, 1, "bars"), P("N", "Slow SMA", 10, 250, 1, "bars") }, false,
          "The fast SMA crossed below the slow SMA within the last 3 bars and is still below it."),
        I("higher_lows", "Higher lows", "Trend", "⟋", SwingTf.D1, 10, 0, 0, new[]
        { P("N", "Lookback", 4, 60, 1, "bars") }, false,
          "The lowest low of the last N/2 bars is above the lowest low of the N/2 bars before."),
        I("lower_highs", "Lower highs", "Trend", "⟍", SwingTf.D1, 10, 0, 0, new[]
        { P("N", "Lookback", 4, 60, 1, "bars") }, false,
          "The highest high of the last N/2 bars is below the highest high of the N/2 bars before."),
        I("adx_trend", "Trend strength (ADX)", "Trend", "ADX", SwingTf.D1, 0, 25, 0, new[]
        { P("A", "ADX at least", 10, 60, 1, "") }, false,
          "ADX(14) is at least the threshold: the market is trending (either way)."),

        // ── Momentum ──────────────────────────────────────────────────────────────────────
        I("rsi_between", "RSI between", "Momentum", "RSI", SwingTf.H4, 0, 45, 65, new[]
        { P("A", "From", 0, 100, 1, ""), P("B", "To", 0, 100, 1, "") }, false,
          "RSI(14) is inside the band: momentum is healthy without being stretched."),
        I("rsi_below", "RSI oversold", "Momentum", "RSI", SwingTf.D1, 0, 30, 0, new[]
        { P("A", "RSI at most", 5, 50, 1, "") }, false,
          "RSI(14) is at or below the threshold."),
        I("rsi_above", "RSI overbought", "Momentum", "RSI", SwingTf.D1, 0, 70, 0, new[]
        { P("A", "RSI at least", 50, 95, 1, "") }, false,
          "RSI(14) is at or above the threshold."),
        I("rsi_bull_div", "RSI divergence (bull)", "Momentum", "⤴", SwingTf.H4, 20, 0, 0, new[]
        { P("N", "Lookback", 10, 60, 1, "bars") }, false,
          "Price made a lower low in the last 5 bars while RSI at that low stayed above its low of the bars before."),
        I("rsi_bear_div", "RSI divergence (bear)", "Momentum", "⤵", SwingTf.H4, 20, 0, 0, new[]
        { P("N", "Lookback", 10, 60, 1, "bars") }, false,
          "Price made a higher high in the last 5 bars while RSI at that high stayed below its high of the bars before."),
        I("macd_cross_up", "MACD cross up", "Momentum", "M", SwingTf.H4, 0, 0, 0, Array.Empty<SwingParam>(), false,
          "MACD(12, 26, 9) crossed above its signal line within the last 3 bars."),
        I("macd_cross_down", "MACD cross down", "Momentum", "M", SwingTf.H4, 0, 0, 0, Array.Empty<SwingParam>(), false,
          "MACD(12, 26, 9) crossed below its signal line within the last 3 bars."),

        // ── Volatility ────────────────────────────────────────────────────────────────────
        I("range_contraction", "Range contraction", "Volatility", "→←", SwingTf.D1, 30, 60, 0, new[]
        { P("A", "ATR% at most", 20, 100, 5, "%"), P("N", "Average over", 10, 120, 1, "bars") }, false,
          "ATR%(14) is at most A% of its average over the last N bars: the range is tightening."),
        I("bb_squeeze", "BB squeeze", "Volatility", "BB", SwingTf.D1, 60, 10, 0, new[]
        { P("N", "Lowest width over", 20, 250, 1, "bars"), P("A", "Within", 0, 50, 1, "%") }, false,
          "Bollinger Band width (20, 2) is within A% of its lowest value over the last N bars."),
        I("inside_bars", "Inside days", "Volatility", "▣", SwingTf.D1, 0, 2, 0, new[]
        { P("A", "Bars in a row", 1, 5, 1, "bars") }, false,
          "The last A bars each stayed inside the range of the bar before."),

        // ── Volume ────────────────────────────────────────────────────────────────────────
        I("volume_dryup", "Volume dry-up", "Volume", "💧", SwingTf.D1, 30, 0.7m, 0, new[]
        { P("A", "At most", 0.2m, 1.0m, 0.05m, "×"), P("N", "Long average", 10, 90, 1, "bars") }, false,
          "The average volume of the last 5 bars is at most A × the average of the last N bars."),
        I("volume_surge", "Volume surge", "Volume", "📊", SwingTf.D1, 20, 2.0m, 0, new[]
        { P("A", "At least", 1.2m, 5, 0.1m, "×"), P("N", "Average over", 5, 60, 1, "bars") }, false,
          "The last bar's volume is at least A × the average of the N bars before."),
        I("obv_rising", "OBV rising", "Volume", "OBV", SwingTf.D1, 10, 0, 0, new[]
        { P("N", "Compared with", 3, 60, 1, "bars") }, false,
          "On-balance volume is above its value N bars ago (buyers in control)."),
        I("obv_falling", "OBV falling", "Volume", "OBV", SwingTf.D1, 10, 0, 0, new[]
        { P("N", "Compared with", 3, 60, 1, "bars") }, false,
          "On-balance volume is below its value N bars ago (sellers in control)."),

        // ── Structure ─────────────────────────────────────────────────────────────────────
        I("breakout_high", "Breakout above high", "Structure", "🚀", SwingTf.H4, 20, 1.5m, 0, new[]
        { P("N", "Lookback", 5, 100, 1, "bars"), P("A", "Volume at least", 0, 5, 0.1m, "×") }, true,
          "The bar closes (or trades, with Any touch) above the highest high of the previous N bars, on volume of at least A × the 20-bar average (0 = any volume)."),
        I("breakdown_low", "Breakdown below low", "Structure", "🚫", SwingTf.H4, 20, 1.5m, 0, new[]
        { P("N", "Lookback", 5, 100, 1, "bars"), P("A", "Volume at least", 0, 5, 0.1m, "×") }, true,
          "The bar closes (or trades, with Any touch) below the lowest low of the previous N bars, on volume of at least A × the 20-bar average (0 = any volume)."),
        I("pullback_sma", "Pullback to SMA", "Structure", "↩", SwingTf.D1, 50, 1.5m, 0, new[]
        { P("N", "SMA period", 10, 200, 1, "bars"), P("A", "Within", 0.25m, 5, 0.25m, "%") }, true,
          "The close (or the bar, with Any touch) comes within A% of the SMA while the SMA is higher than 5 bars ago."),
        I("range_position", "30-day range position", "Structure", "%", SwingTf.D1, 30, 0, 25, new[]
        { P("N", "Range of", 10, 120, 1, "bars"), P("A", "From", 0, 100, 5, "%"), P("B", "To", 0, 100, 5, "%") }, false,
          "Where the close sits in the high–low range of the last N bars (0% = at the low, 100% = at the high)."),
        I("near_val", "Near 5-day VAL", "Structure", "VAL", SwingTf.H1, 0, 1.0m, 0, new[]
        { P("A", "Within", 0.25m, 5, 0.25m, "%") }, false,
          "The close is within A% of the value-area low of the last 5 days of 1h bars (stocks: last 5 sessions)."),
        I("above_vah", "Above 5-day VAH", "Structure", "VAH", SwingTf.H1, 0, 0, 0, Array.Empty<SwingParam>(), false,
          "The close is above the value-area high of the last 5 days of 1h bars (stocks: last 5 sessions)."),

        // ── Relative strength ────────────────────────────────────────────────────────────
        I("vs_btc", "Stronger than BTC", "Relative strength", "₿", SwingTf.D1, 7, 2, 0, new[]
        { P("N", "Return over", 1, 60, 1, "bars"), P("A", "By at least", 0, 30, 0.5m, "pp") }, false,
          "The coin's N-bar return beats Bitcoin's by at least A percentage points (coins only).",
          cryptoOnly: true),
        I("vs_btc_weak", "Weaker than BTC", "Relative strength", "₿", SwingTf.D1, 7, 2, 0, new[]
        { P("N", "Return over", 1, 60, 1, "bars"), P("A", "By at least", 0, 30, 0.5m, "pp") }, false,
          "The coin's N-bar return trails Bitcoin's by at least A percentage points (coins only).",
          cryptoOnly: true),
        I("vs_spx", "Stronger than S&P 500", "Relative strength", "S&P", SwingTf.D1, 10, 2, 0, new[]
        { P("N", "Return over", 1, 60, 1, "bars"), P("A", "By at least", 0, 30, 0.5m, "pp") }, false,
          "The stock's N-bar return beats SPY's by at least A percentage points (stocks only).",
          stocksOnly: true),
        I("vs_spx_weak", "Weaker than S&P 500", "Relative strength", "S&P", SwingTf.D1, 10, 2, 0, new[]
        { P("N", "Return over", 1, 60, 1, "bars"), P("A", "By at least", 0, 30, 0.5m, "pp") }, false,
          "The stock's N-bar return trails SPY's by at least A percentage points (stocks only).",
          stocksOnly: true),
    };

    /// <summary>
    /// Built from Items during type initialisation, and static initialisers run in textual order,
    /// so this must stay below Items or Items would still be null here. ToDictionary throws on a
    /// duplicate key, and with OrdinalIgnoreCase "Above_SMA" and "above_sma" would count as
    /// duplicates.
    /// </summary>
    private static readonly Dictionary<string, SwingIndicator> ById
        = Items.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Is this id in the catalogue?</summary>
    public static bool Known(string id) => id != null && ById.ContainsKey(id);

    /// <summary>
    /// The lookup ignores case: Find("RSI_BELOW") returns the rsi_below entry, whose Id keeps the
    /// table's lower-case spelling. A null or unknown id yields null instead of throwing.
    /// </summary>
    public static SwingIndicator? Find(string? id) => id != null && ById.TryGetValue(id, out var i) ? i : null;

    /// <summary>A new condition with the indicator's defaults selected.</summary>
    public static SwingCondition Create(string id)
    {
        var ind = Find(id);
        // An unknown or null id still produces a condition. It keeps the raw id (null becomes an
        // empty string), starts on D1, and leaves N, A, B and Touch at the condition's own
        // defaults.
        if (ind is null) return new SwingCondition { Id = id ?? "", Tf = SwingTf.D1 };
        // Copies the entry's default timeframe and N, A and B, and stores the table's spelling of
        // the id. Touch starts off even for entries that offer it, so breakout_high begins on the
        // close wording. Example: sma_cross_up gives D1 with N = 50 (slow) and A = 20 (fast).
        return new SwingCondition { Id = ind.Id, Tf = ind.DefaultTf, N = ind.N, A = ind.A, B = ind.B,
            Touch = false };
    }

    /// <summary>The human label of the indicator, or the raw id when it is unknown.</summary>
    public static string Label(string? id) => Find(id)?.Label ?? (string.IsNullOrWhiteSpace(id) ? "—" : id!);

    /// <summary>
    /// Gives the label alone when the settings text is empty; otherwise it gives the label, a space
    /// and the settings, such as "RSI oversold" followed by the timeframe label and "≤ 30". A null
    /// condition shows the same dash that Label uses for a blank id.
    /// </summary>
    public static string Describe(SwingCondition? c)
    {
        if (c is null) return "—";
        var settings = Settings(c);
        return settings.Length == 0 ? Label(c.Id) : $"{Label(c.Id)} {settings}";
    }

    /// <summary>The parameter read-back. Uses the user's own numbers — never the catalogue
    /// default — and only the parameters this indicator actually reads.</summary>
    public static string Settings(SwingCondition? c)
    {
        if (c is null) return "";
        var tf = SwingTfs.Label(c.Tf);
        // Unit word for the texts that say how long an average or return runs: D1 conditions say
        // day, and every other timeframe says bar.
        var barTf = c.Tf == SwingTf.D1 ? "day" : "bar";
        // Switches on the table's spelling when the id is known, so a loaded id in different case
        // still reaches its case. An unknown id falls through with its raw text, and a null id as
        // the empty string, both ending at default.
        switch (Find(c.Id)?.Id ?? c.Id ?? "")
        {
            case "above_sma": return $"{tf} {c.N}";
            case "below_sma": return $"{tf} {c.N}";
            // Shown as fast/slow: with A = 20 and N = 50 this reads the timeframe label and then
            // "20/50".
            case "sma_cross_up": return $"{tf} {Num(c.A)}/{c.N}";
            case "sma_cross_down": return $"{tf} {Num(c.A)}/{c.N}";
            case "higher_lows": return $"{tf} {c.N} bars";
            case "lower_highs": return $"{tf} {c.N} bars";
            case "adx_trend": return $"{tf} ≥ {Num(c.A)}";
            // The band is shown low to high, whatever order A and B were entered in: A = 65 and B
            // = 45 reads "45–65". Clamp keeps each bound in range but does not swap them.
            case "rsi_between": return $"{tf} {Num(Math.Min(c.A, c.B))}–{Num(Math.Max(c.A, c.B))}";
            case "rsi_below": return $"{tf} ≤ {Num(c.A)}";
            case "rsi_above": return $"{tf} ≥ {Num(c.A)}";
            case "rsi_bull_div": return $"{tf} {c.N} bars";
            case "rsi_bear_div": return $"{tf} {c.N} bars";
            case "macd_cross_up": return tf;
            case "macd_cross_down": return tf;
            // N is an int and is printed as is; A goes through Num, so 60 prints as "60" and 62.5
            // as "62.5".
            case "range_contraction": return $"{tf} ATR% ≤ {Num(c.A)}% of {c.N}-{barTf} avg";
            case "bb_squeeze": return $"{tf} width within {Num(c.A)}% of {c.N}-{barTf} low";
            case "inside_bars": return $"{tf} last {Num(c.A)}";
            // X keeps at least one decimal. The default A = 0.7 with N = 30 on D1 reads "5-day avg
            // ≤ 0.7× 30-day" after the timeframe label.
            case "volume_dryup": return $"{tf} 5-{barTf} avg ≤ {X(c.A)}× {c.N}-{barTf}";
            case "volume_surge": return $"{tf} ≥ {X(c.A)}× {c.N}-{barTf} avg";
            case "obv_rising": return $"{tf} vs {c.N} bars ago";
            case "obv_falling": return $"{tf} vs {c.N} bars ago";
            // Touch chooses between the high and the close wording, and an A of 0 or below drops
            // the volume clause to "any volume". The default A = 1.5 reads "vol ≥ 1.5×".
            case "breakout_high": return $"{tf} {c.N}-bar high · " +
                (c.Touch ? "high above" : "close above") + " · " +
                (c.A <= 0 ? "any volume" : $"vol ≥ {X(c.A)}×");
            case "breakdown_low": return $"{tf} {c.N}-bar low · " +
                (c.Touch ? "low below" : "close below") + " · " +
                (c.A <= 0 ? "any volume" : $"vol ≥ {X(c.A)}×");
            case "pullback_sma": return $"{tf} SMA {c.N} ± {Num(c.A)}% · " +
                (c.Touch ? "touch" : "close");
            // The range length is added only when N differs from 30, because the entry's label
            // already says 30-day. N = 60 with A = 0 and B = 25 reads "0–25% of 60 bars".
            case "range_position": return $"{tf} {Num(Math.Min(c.A, c.B))}–{Num(Math.Max(c.A, c.B))}%" +
                (c.N == 30 ? "" : $" of {c.N} bars");
            case "near_val": return $"{tf} within {Num(c.A)}%";
            case "above_vah": return tf;
            case "vs_btc": return $"{tf} {c.N}-{barTf} return ≥ +{Num(c.A)} pp";
            // The weak variants print the threshold with a minus sign, while A itself stays
            // between 0 and 30 by its declared range: A = 2 reads "≤ −2 pp".
            case "vs_btc_weak": return $"{tf} {c.N}-{barTf} return ≤ −{Num(c.A)} pp";
            case "vs_spx": return $"{tf} {c.N}-{barTf} return ≥ +{Num(c.A)} pp";
            case "vs_spx_weak": return $"{tf} {c.N}-{barTf} return ≤ −{Num(c.A)} pp";
            // Ids without a case of their own, including unknown ones, show only the timeframe
            // label.
            default: return tf;
        }
    }

    /// <summary>Keep a deserialised condition inside its catalogue entry's declared ranges —
    /// a hand-edited settings file must not be able to ask the engine to roll a huge
    /// window or break a timeframe. Unknown ids are left as they are.</summary>
    internal static void Clamp(SwingCondition c)
    {
        // Expects a non-null condition, because c.Id is read straight away.
        var def = Find(c.Id);
        if (def is null)
        {
            return;
        }
        c.Id = def.Id;                               // normalise the id's case
        // A timeframe number that is not a SwingTf member, which can appear when an integer is
        // deserialised into the enum, falls back to the entry's default timeframe.
        if (!Enum.IsDefined(c.Tf)) c.Tf = def.DefaultTf;
        // Only the parameters declared for the entry are clamped, and fields it does not read keep
        // whatever value was loaded. macd_cross_up declares none, so its N, A and B are left
        // untouched.
        foreach (var p in def.Params)
        {
            switch (p.Key)
            {
                // N is an int, so the decimal bounds are cast down; every N range in the table
                // uses whole numbers. Example: above_sma with N = 5000 becomes 200, and N = 2
                // becomes 5. Math.Clamp throws if a Min ever exceeds its Max.
                case "N": c.N = Math.Clamp(c.N, (int)p.Min, (int)p.Max); break;
                case "A": c.A = Math.Clamp(c.A, p.Min, p.Max); break;
                // Only rsi_between and range_position declare B, so for every other entry B passes
                // through unchanged.
                case "B": c.B = Math.Clamp(c.B, p.Min, p.Max); break;
            }
        }
        if (!def.HasTouch) c.Touch = false;          // a flag that means nothing shouldn't imply it
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. Up to two decimals are shown, and
    /// none when the value is whole: 45 gives "45" and 1.5 gives "1.5".
    /// </summary>
    internal static string Num(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Works like Num but always shows at least one decimal, so volume multiples read as "2.0"
    /// instead of "2"; 1.25 gives "1.25".
    /// </summary>
    internal static string X(decimal v) => v.ToString("0.0#", CultureInfo.InvariantCulture);
}
