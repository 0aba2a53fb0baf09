/*
 * Turns indicator readings from the prepared CSV files into hex fill colours and hover text for a
 * ticker grid. Each colour method sorts a value into fixed threshold bands and returns Missing
 * when inputs are absent. Each matching tip method shows the same value with a plain-language
 * reading. The chip-tip methods build a ChipTip, add labelled rows, add one swatch per band and
 * mark the active swatch by calling the colour methods again, then return the encoded text. Shared
 * helpers supply metric names from RiskNames, rating words, loose numeric parsing and the 1–3
 * rating numbers that Stability needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Display;

public static class FileColors
{
    /// <summary>
    /// Neutral fill returned by most colour methods when a required input is null or unparseable,
    /// or when a code is not one of the known values.
    /// </summary>
    public const string Missing = "#2C3642";

    /// <summary>
    /// Fill and ink both go through the same PriceHighlights key, so the background and the text
    /// colour of the price cell always come from one band choice.
    /// </summary>
    public static string PriceTargetFill(decimal last, decimal? target) =>
        PriceHighlights.FillFor(PriceHighlights.KeyFor(last, target));

    public static string PriceTargetInk(decimal last, decimal? target) =>
        PriceHighlights.TextFor(PriceHighlights.KeyFor(last, target));

    /// <summary>
    /// Sorts the last/target ratio into seven bands. Each test includes its upper edge, so a ratio
    /// of exactly 1.02 still counts as at target, and anything above 1.15 falls through to the last
    /// line.
    /// </summary>
    public static string PriceTargetZone(decimal last, decimal? target)
    {
        // A target that is null, zero, negative or at most $10 counts as unusable. This check also
        // keeps the division below away from zero.
        if (target is null or <= 10m)
            return "No usable price target (M7 missing or ≤ $10).";

        // Example: last 95 and target 100 give 0.95. That fails the 0.94 test and passes the 0.98
        // test, so the result is "Slightly below target". A last price of 0 gives ratio 0, which
        // lands in the first band.
        var ratio = last / target.Value;
        if (ratio <= 0.85m) return "Well below target (≤ 85%).";
        if (ratio <= 0.94m) return "Below target (≤ 94%).";
        if (ratio <= 0.98m) return "Slightly below target (≤ 98%).";
        if (ratio <= 1.02m) return "At target (±2%).";
        if (ratio <= 1.08m) return "Slightly above target (≤ 108%).";
        if (ratio <= 1.15m) return "Above target (≤ 115%).";
        return "Well above target (> 115%).";
    }

    public static string PriceTargetTip(decimal? last, decimal? target, string? source)
    {
        var title = IndicatorHelp.DisplayTitle("Last vs Price Target (M7)");
        // The last price is checked before the target, so a missing price wins over a missing
        // target. Zero or negative prices count as not loaded.
        if (last is null or <= 0)
            return $"{title} — last price not loaded.";
        if (target is null or <= 10m)
            return $"{title}\nLast: {last.Value:0.00} ({source ?? "file"})\n" +
                   "Target: not loaded (no M7 in horizon_daily.csv or daily_indicators.csv — run Settings → Prepare → Daily).";

        // Example: last 105 and target 100 give "105.0", followed by the zone text from
        // PriceTargetZone for the same inputs.
        var pct = (last.Value / target.Value * 100m).ToString("0.0");
        return $"{title}\nLast: {last.Value:0.00} ({source ?? "file"})\nTarget (M7): {target.Value:0.00}\n" +
               $"Last / target: {pct}%\n{PriceTargetZone(last.Value, target)}";
    }

    /// <summary>
    /// Colours price against SMA20 and SMA200. Dark green means price is above both averages and
    /// dark red means it is below both. Example: price 105, SMA20 100, SMA200 110 is above only
    /// SMA20, which gives light green.
    /// </summary>
    public static string Sma(decimal? price, decimal? sma20, decimal? sma200)
    {
        if (price is null)
            return Missing;
        // Without SMA20 the trend can't be judged. Light gray is used instead of Missing, so
        // "price loaded, averages not" stays visually distinct.
        if (sma20 is null)
            return "#D3D3D3";

        // With only SMA20 the cell can show only the moderate bull or bear colour. A price exactly
        // equal to SMA20 gets the orange.
        if (sma200 is null)
            return price > sma20 ? "#77DD77" : "#FFAA66";

        // Strong bull
        if (price > sma20 && price > sma200)
            return "#006400";
        // Price is above SMA20 here but not above SMA200, so it gets the moderate green rather
        // than the strong one.
        if (price > sma20)
            return "#77DD77";
        // Strong bear
        if (price < sma20 && price < sma200)
            return "#8B0000";
        // Remaining cases: price at or below SMA20 but not strictly below both averages. Examples
        // are price 95 with SMA20 100 and SMA200 90, or a price equal to SMA20.
        return "#FF6666";
    }

    /// <summary>
    /// Picks an RSI colour. A warm-up check comes first, then a momentum override when the previous
    /// RSI is known, then level bands where low RSI (oversold) is green and high RSI (overbought)
    /// is red.
    /// </summary>
    public static string Rsi(decimal? rsi, decimal? rsiPrev, int dataLength)
    {
        if (rsi is null)
            return Missing;
        // With fewer than 8 bars the RSI is treated as unreliable and stays neutral yellow
        // whatever its value. RsiTip shows the same 8-bar rule to the user.
        if (dataLength < 8)
            return "#FFFF00";

        // Momentum wins over level. A rising RSI below 45 gets bright green and a falling RSI
        // above 55 gets bright red. Example: RSI 40 with previous 38 gives #00CC44 instead of the
        // level colour #77DD77.
        if (rsiPrev is not null)
        {
            if (rsi > rsiPrev && rsi < 45m)
                return "#00CC44";
            if (rsi < rsiPrev && rsi > 55m)
                return "#CC0000";
        }

        // Level bands apply when no override fires: ≤35 dark green, ≤45 light green, ≥65 light
        // red, ≥55 orange, and yellow strictly between 45 and 55.
        if (rsi <= 35m)
            return "#006400";
        if (rsi <= 45m)
            return "#77DD77";
        if (rsi >= 65m)
            return "#FF6666";
        if (rsi >= 55m)
            return "#FFAA66";
        return "#FFFF00";
    }

    /// <summary>Business template: use sector_relative_strength_data color when present, else RS bands.</summary>
    public static string SectorRsFill(string? color, decimal? rsValue)
    {
        // A colour supplied by the sector file takes precedence. The RS thresholds below are used
        // only when that colour is blank.
        if (!string.IsNullOrWhiteSpace(color))
            return color;
        if (rsValue is null)
            return Missing;
        // Bands run outward from 1.00. Examples: 1.10 gives dark green, 1.05 light green, 1.00
        // yellow, 0.95 orange and 0.90 dark red. Exactly 1.03 or 0.97 stays yellow because those
        // tests are strict.
        if (rsValue > 1.08m)
            return "#006600";
        if (rsValue > 1.03m)
            return "#77DD77";
        if (rsValue < 0.92m)
            return "#8B0000";
        if (rsValue < 0.97m)
            return "#FFB347";
        return "#FFFF00";
    }

    public static string Breakout(decimal? s1, decimal? s2, decimal? fib)
    {
        if (s1 is null || s2 is null || fib is null)
            return Missing;
        // All three readings must be present. Example: S1 0.6, S2 0.5, Fib 0.4 average 0.5, which
        // is below 0.55 but at least 0.40, so the fill is orange.
        var avg = (s1.Value + s2.Value + fib.Value) / 3m;
        // A higher average means more breakout risk, so the scale runs from dark red at 0.70 and
        // above down to dark green below 0.12.
        if (avg >= 0.70m) return "#8B0000";
        if (avg >= 0.55m) return "#FF4444";
        if (avg >= 0.40m) return "#FFAA66";
        if (avg >= 0.25m) return "#FFCC66";
        if (avg >= 0.12m) return "#90EE90";
        return "#006400";
    }

    /// <summary>Risk-block chips: 1 = strong (green), 2 = moderate (gray), 3 = risky (red).</summary>
    public static string Rating(string? basicOrRating)
    {
        if (string.IsNullOrWhiteSpace(basicOrRating))
            return Missing;
        // Only the first character of the trimmed text counts, so "2 Moderate" and "2" give the
        // same chip. Any first character other than 1, 2 or 3 gives Missing.
        var band = basicOrRating.Trim()[0];
        return band switch
        {
            '1' => "#c5e2c3",
            '2' => "#D3D3D3",
            '3' => "#ed7777",
            _ => Missing
        };
    }

    // Business-plan COMBO: ladder by R1 × R4 (Stable / Caution / High Risk).
    public static (string FillColor, string Phrase, string Tip) Stability(
        IReadOnlyDictionary<string, string> ratings)
    {
        // Both R1 and R4 must parse to a number from 1 to 3. If either fails, the neutral
        // "Stability" tuple tells the user that the weekly file is missing.
        if (!TryRatingNumber(ratings, "R1", out var r1) ||
            !TryRatingNumber(ratings, "R4", out var r4))
        {
            return (Missing, "Stability",
                "Stability — weekly analysis.csv not loaded (need R1 composite risk and R4 profitability).");
        }

        var r1Word = RatingName(r1);
        var r4Word = RatingName(r4);
        var tail = $"Composite risk (R1) is {r1Word} ({r1}). Profitability (R4) is {r4Word} ({r4}).";

        // TryRatingNumber only accepts 1–3, so the discard arms mean R1 = 3 and `r4 > 2` means R4
        // = 3. Example: R1 "2", R4 "3 Risky" gives Caution, while R1 3 with R4 2 gives plain Risky
        // in orange.
        return r1 switch
        {
            1 => ("#C8E6C9", "Stable",
                "Stable — " + tail),
            2 when r4 > 2 => ("#FFF3CD", "Caution",
                "Caution — " + tail + " R1 is moderate and R4 is risky."),
            2 => ("#E8F5E9", "Moderate",
                "Moderate — " + tail),
            _ when r4 > 2 => ("#FFCDD2", "High Risk",
                "High Risk — " + tail + " Both composite risk and profitability are risky."),
            _ => ("#FFE0B2", "Risky",
                "Risky — " + tail)
        };
    }

    /// <summary>
    /// Words match the 1/2/3 rating bands. Other numbers are printed as digits, but Stability only
    /// passes 1–3.
    /// </summary>
    private static string RatingName(int n) => n switch
    {
        1 => "Strong",
        2 => "Moderate",
        3 => "Risky",
        _ => n.ToString()
    };

    /// <summary>Side of a profile level: 0 when near it (inside ½ ATR, else 0.3% of price), 1 above, -1 below.</summary>
    public static int ProfileSide(decimal price, decimal level, decimal? atr)
    {
        // Same near-band rule as the ATR branch of Profile, returned as a side instead of a
        // colour.
        var diff = price - level;
        var distance = Math.Abs(diff);
        var distancePct = price > 0 ? distance / price : 0m;
        // The band is half an ATR when ATR is positive, and otherwise 0.3% of price.
        var nearBand = atr is > 0 ? 0.5m * atr.Value : price * 0.003m;

        // Either test counts as near, so a 0.3% gap is near even when half an ATR is smaller.
        // Example: price 100, level 99.5, ATR 2 gives a band of 1 and a distance of 0.5, so the
        // result is 0. Level 97 gives distance 3, so the result is 1 (price above the level).
        if (distance < nearBand || distancePct < 0.003m)
            return 0;
        return diff > 0 ? 1 : -1;
    }

    public static string Profile(decimal? price, decimal? level, string id, decimal? atr = null)
    {
        // A price of zero or less returns Missing, which also keeps the percentage division below
        // safe.
        if (price is null || level is null || price <= 0)
            return Missing;

        var diff = price.Value - level.Value;
        var distance = Math.Abs(diff);
        var distancePct = price.Value > 0 ? distance / price.Value : 0m;

        if (atr is > 0)
        {
            var nearBand = 0.5m * atr.Value;                // ½ ATR near zone
            // The colour for a price well above the POC depends on the stock's price tier: above
            // $800 pale green, above $300 pale yellow, otherwise orange. ProfileChipTip adds an
            // extra swatch for the first two.
            var extended = price > 800m ? "#E8F5E9" : price > 300m ? "#FCFFA4" : "#FFB347";

            switch (id)
            {
                // PC and WC share one rule set: green near the level, light green below it, tier
                // colour when clearly above.
                case "PC" or "WC":
                    if (distance < nearBand || distancePct < 0.003m) return "#77DD77"; // near POC either side
                    // Matches any price below the POC, or within 0.6% of price on either side.
                    // A small gap above the POC therefore still shows the light green "below"
                    // fill.
                    if (diff < 0 || distancePct < 0.006m) return "#90EE90";
                    return extended;
                // VA turns red only when price clears the value-area high by more than half an
                // ATR. Example: level 100, ATR 2, price 101.5 gives diff 1.5 > 1, so red. Price
                // 100.5 is green and price 98 is pale yellow (inside the area).
                case "VA":
                    if (diff > nearBand) return "#FF6D6D";
                    if (distance < nearBand) return "#77DD77";
                    return "#FCFFA4";
                // VL mirrors VA on the downside. Example: level 100, ATR 2, price 98.5 gives diff
                // −1.5 < −1, so red.
                case "VL":
                    if (diff < -nearBand) return "#FF6D6D";
                    if (distance < nearBand) return "#77DD77";
                    return "#FCFFA4";
                // Any id outside PC, WC, VA and VL gets Missing.
                default:
                    return Missing;
            }
        }

        // Legacy fallback (no ATR): near band ≈ 0.3% of price.
        var atrPct = price.Value * 0.003m;
        switch (id)
        {
            // Without ATR the near test reduces to 0.3% of price, because price is positive here.
            // There is no 0.6% light-green zone and no price tier, so anything clearly above the
            // POC is orange.
            case "PC" or "WC":
                if (distance < atrPct || distancePct < 0.003m) return "#77DD77";
                if (diff < 0) return "#90EE90";
                return "#FFB347";
            // VA and VL work as in the ATR branch with the 0.3% band. Example: at price 200 the
            // band is 0.60, so a VAH of 199 turns red.
            case "VA":
                if (diff > atrPct) return "#FF6D6D";
                if (distance < atrPct) return "#77DD77";
                return "#FCFFA4";
            case "VL":
                if (diff < -atrPct) return "#FF6D6D";
                if (distance < atrPct) return "#77DD77";
                return "#FCFFA4";
            default:
                return Missing;
        }
    }

    public static string RiskBlockTip(string id, AnalysisRow? row)
    {
        // The title prefers the RiskNames entry over the metric text in the row.
        var name = NiceMetric(id, row?.Metric);
        var blockTitle = IndicatorHelp.DisplayTitle(id + " " + name);

        if (row is null)
            return $"{blockTitle} — not in weekly analysis.csv.";

        // BasicRating is preferred over Rating whenever it is not null.
        var rating = row.BasicRating ?? row.Rating;
        var band = BandPhrase(rating);
        // A number is shown only when the rating starts with a digit, so a text rating such as
        // "Strong" appears without a code.
        var code = !string.IsNullOrWhiteSpace(rating) && char.IsDigit(rating.Trim()[0])
            ? rating.Trim()[0].ToString()
            : null;
        var ratingLine = code is null ? $"Rating: {band}" : $"Rating: {band} ({code})";

        var lines = new List<string> { blockTitle, ratingLine };
        // The placeholders "-" and "N/A" are dropped so that only real data is listed. Value
        // filters only "-".
        if (!string.IsNullOrWhiteSpace(row.Value) && row.Value != "-")
            lines.Add("Value: " + row.Value);
        if (!string.IsNullOrWhiteSpace(row.Trend) && row.Trend != "-" && row.Trend != "N/A")
            lines.Add("Trend: " + row.Trend);
        if (!string.IsNullOrWhiteSpace(row.VsIndustry) && row.VsIndustry != "-" && row.VsIndustry != "N/A")
            lines.Add("vs industry: " + row.VsIndustry);
        lines.Add("Color: 1 Strong (green), 2 Moderate (gray), 3 Risky (red).");

        return string.Join("\n", lines);
    }

    public static string SmaTip(decimal? price, decimal? sma20, decimal? sma200)
    {
        var title = IndicatorHelp.DisplayTitle("SM Daily SMA20 / SMA200");
        // "Not loaded" is shown only when all three inputs are missing. Partial data shows an em
        // dash for each missing figure.
        if (price is null && sma20 is null && sma200 is null)
            return $"{title} — sma_data_day.csv not loaded.";

        var p = price?.ToString("0.00") ?? "—";
        var m20 = sma20?.ToString("0.00") ?? "—";
        var m200 = sma200?.ToString("0.00") ?? "—";
        return $"{title}\nLast: {p}\nSMA20: {m20}\nSMA200: {m200}";
    }

    public static string BreakoutTip(decimal? s1, decimal? s2, decimal? fib)
    {
        var title = IndicatorHelp.DisplayTitle("BR Breakout risk");
        if (s1 is null || s2 is null || fib is null)
            return $"{title} — not loaded yet (run Settings → Prepare → Daily).";

        // Same average as Breakout, so the number in the tip matches the cell colour.
        var avg = (s1.Value + s2.Value + fib.Value) / 3m;
        return $"{title}\nS1: {s1.Value:0.00}  S2: {s2.Value:0.00}  Fib: {fib.Value:0.00}\nAverage: {avg:0.00}";
    }

    public static string WilliamsFill(decimal? wr)
    {
        // A missing WR gets light gray, not Missing.
        if (wr is null)
            return "#D3D3D3";
        // Williams %R runs from 0 to −100, and values near 0 mean the close sits near the top of
        // the range. Examples: −30 gives orange, −70 light green and −90 dark green.
        if (wr >= -20m)
            return "#FF4444";
        if (wr >= -40m)
            return "#FFAA66";
        if (wr >= -60m)
            return "#efcc00";
        if (wr >= -80m)
            return "#77DD77";
        return "#006400";
    }

    /// <summary>Business template WR zone text (no numeric band calc).</summary>
    public static string WilliamsZone(decimal? wr)
    {
        // Thresholds mirror WilliamsFill, so the zone text always matches the colour.
        if (wr is null)
            return "Not loaded (need current_data.csv High/Low/Close, at least 6 bars).";
        if (wr >= -20m)
            return "Overbought (≥ −20).";
        if (wr >= -40m)
            return "Approaching overbought (≥ −40).";
        if (wr >= -60m)
            return "Neutral.";
        if (wr >= -80m)
            return "Oversold (≤ −60).";
        return "Strongly oversold (≤ −80).";
    }

    /// <summary>
    /// A null, zero or negative slice length drops the minute prefix from the label.
    /// </summary>
    public static string SliceBarsLabel(int? sliceMinutes) =>
        sliceMinutes is > 0
            ? $"{sliceMinutes}-min Session-Slice Plan bars"
            : "Session-Slice Plan bars";

    /// <summary>
    /// Example: have 3, need 14, slice 5 gives "Waiting for 14 5-min Session-Slice Plan bars — 3 of
    /// 14 so far today."
    /// </summary>
    public static string WarmupLine(int have, int need, int? sliceMinutes) =>
        $"Waiting for {need} {SliceBarsLabel(sliceMinutes)} — {have} of {need} so far today.";

    public static string WilliamsWaitingTip(int have, int need, int? sliceMinutes) =>
        $"{IndicatorHelp.DisplayTitle("WR Williams %R (14)")} — waiting\n{WarmupLine(have, need, sliceMinutes)}\n" +
        "WR oversold / overbought setups stay off until then (no file value is used).";

    public static string RsiWaitingTip(int have, int need, int? sliceMinutes) =>
        $"RS waiting — Wilder RSI (14)\n{WarmupLine(have, need, sliceMinutes)}\n" +
        "RS oversold / overbought setups stay off until then (no file value is used).";

    public static string WilliamsTip(decimal? wr)
    {
        var title = IndicatorHelp.DisplayTitle("WR Williams %R (14)");
        if (wr is null)
            return $"{title} — current_data.csv High/Low/Close not loaded.";
        return $"{title}\nWilliams %R: {wr.Value:0.0}\n{WilliamsZone(wr)}";
    }

    /// <summary>Hover for a Watchlist header click (add / edit).</summary>
    public static string WatchlistIconTip(string? glyph, string? color)
    {
        const string title = "FAV Watchlist icon";
        if (string.IsNullOrWhiteSpace(glyph))
            return $"{IndicatorHelp.DisplayTitle(title)} — click to add this ticker to a list.";
        return IndicatorHelp.DisplayTitle(title) + "\n" + glyph + "  " + color +
               "\nClick to change list, glyph, or color.";
    }

    /// <summary>Star column hover.</summary>
    public static string FavoriteTip(bool isFavorite)
    {
        const string title = "FAV Favorite";
        return isFavorite
            ? IndicatorHelp.DisplayTitle(title) + " — listed in watchlist.csv."
            : IndicatorHelp.DisplayTitle(title) + " — not in watchlist.csv.";
    }

    public static string RightOfTickerTip(string glyph, string? meaning, decimal last, decimal level, decimal relVolume)
    {
        var title = IndicatorHelp.DisplayTitle("RT Right of ticker");
        return $"{title}\n{glyph}  {meaning}\nLast: {last:0.00}  Level: {level:0.00}  Rel vol: {relVolume:0.00}x";
    }

    /// <summary>
    /// This overload supplies the meaning from the glyph. An unrecognised glyph is repeated as its
    /// own meaning.
    /// </summary>
    public static string RightOfTickerTip(string glyph, decimal last, decimal level, decimal relVolume)
    {
        var title = IndicatorHelp.DisplayTitle("RT Right of ticker");
        var meaning = glyph switch
        {
            "🚀" => "VAH breakout — last above value-area high on strong volume.",
            "⛔" => "Failed VAH breakout — recent high tagged VAH, last back below.",
            "🚫" => "VAL breakdown — last below value-area low on strong volume.",
            "📈" => "Overextended from VAL — last stretched above support.",
            _ => glyph
        };
        return $"{title}\n{meaning}\nLast: {last:0.00}  Level: {level:0.00}  Rel vol: {relVolume:0.00}x";
    }

    /// <summary>Hover for a named above-or-between position (AS/AE/AM/AQ, SP/EP/MP/QP rows 1–3).</summary>
    public static string NamedSlotTip(string slot, string glyph, string meaning)
    {
        // The heading comes from SlotTitle, which matches case-insensitively and returns an
        // unknown slot unchanged.
        var title = IndicatorHelp.DisplayTitle(slot + " " + SlotTitle(slot));
        return $"{title}\n{glyph}  {meaning}";
    }

    /// <summary>Tooltip heading for a right-tail slot: above stability, between stability and
    /// earnings row 2, etc.</summary>
    internal static string SlotTitle(string slot) => slot.ToUpperInvariant() switch
    {
        "AS" => "Above stability",
        "AE" => "Above earnings",
        "AM" => "Above market",
        "AQ" => "Above quality",
        "SP1" => "Between stability and earnings, row 1", "SP2" => "Between stability and earnings, row 2", "SP3" => "Between stability and earnings, row 3",
        "EP1" => "Between earnings and market, row 1",    "EP2" => "Between earnings and market, row 2",    "EP3" => "Between earnings and market, row 3",
        "MP1" => "Between market and quality, row 1",     "MP2" => "Between market and quality, row 2",     "MP3" => "Between market and quality, row 3",
        "QP1" => "Right of quality, row 1",               "QP2" => "Right of quality, row 2",               "QP3" => "Right of quality, row 3",
        _ => slot
    };

    public static string RightOfPriceTip(string glyph, decimal last, decimal level, string kind = "poc")
    {
        var title = IndicatorHelp.DisplayTitle("RP Right of price");
        // Any glyph other than "↑" is read as below, and any kind other than "vwap" is read as a
        // POC level.
        var above = glyph == "↑";
        var meaning = kind == "vwap"
            ? (above
                ? "Above VWAP — last is holding over session VWAP."
                : "Below VWAP — last is holding under session VWAP.")
            : (above
                ? "POC magnet ↑ — last just above the point of control."
                : "POC magnet ↓ — last just below the point of control.");
        var label = kind == "vwap" ? "VWAP" : "POC";
        return $"{title}\n{meaning}\nLast: {last:0.00}  {label}: {level:0.00}";
    }

    public static string PatternTip(string id, PatternPills pills)
    {
        // Known short ids get a readable name and others are used as given. The body is the tip
        // text carried by the pills.
        var slot = id switch
        {
            "EN" => "Engulf",
            "P1" => "Confirmation one",
            "P2" => "Confirmation two",
            _ => id
        };
        return IndicatorHelp.DisplayTitle(id + " " + slot) + "\n" + pills.Tip;
    }

    public static string SessionPendingTip(string id)
    {
        // When IndicatorHelp has no card for the id, the raw id becomes the title.
        var card = IndicatorHelp.For(id);
        var title = card is null ? id : IndicatorHelp.DisplayTitle(card);
        return $"{title} — session math not loaded yet.";
    }

    public static string RsiTip(decimal? rsi, int dataLength)
    {
        var title = IndicatorHelp.DisplayTitle("RS Relative Strength Index (14)");
        if (rsi is null)
            return title + " — technical_indicators.csv not loaded.";

        // High bands are checked first. The thresholds match the level bands in Rsi but not its
        // momentum override, so the text can read "Oversold." while the cell shows the rising-RSI
        // green.
        var band = rsi >= 65m ? "Overbought." :
                   rsi >= 55m ? "Approaching overbought." :
                   rsi <= 35m ? "Strongly oversold." :
                   rsi <= 45m ? "Oversold." : "Neutral.";

        // Matches the under-8-bars rule in Rsi, which forces yellow.
        var caution = dataLength < 8 ? " Fewer than 8 bars — color stays yellow until RSI is reliable." : "";
        return $"{title}\nRSI: {rsi.Value:0.0}\n{band}{caution}";
    }

    public static string SectorRsTip(string? industry, decimal? rsValue, string? color)
    {
        // "Not loaded" appears only when both the ratio and the file colour are missing.
        if (rsValue is null && string.IsNullOrWhiteSpace(color))
            return IndicatorHelp.DisplayTitle("SR Sector relative strength") +
                   " — not loaded yet (run Settings → Prepare → Daily).";

        var band = rsValue switch
        {
            > 1.08m => "Leading the sector (RS > 1.08).",
            > 1.03m => "Slightly ahead of the sector (RS > 1.03).",
            < 0.92m => "Lagging the sector (RS < 0.92).",
            < 0.97m => "Slightly behind the sector (RS < 0.97).",
            _ => "In line with the sector."
        };

        // Three decimals keep small gaps such as 1.031 against 1.030 visible.
        var rs = rsValue?.ToString("0.000") ?? "—";
        var title = IndicatorHelp.DisplayTitle("SR Sector relative strength (20-day vs sector ETF)");
        return $"{title}\nIndustry: {industry ?? "—"}\nRS Ratio: {rs}\n{band}";
    }

    public static string ProfileTip(string id, decimal? level, decimal? prevClose, string? source = null)
    {
        var name = NiceMetric(id, null);
        var title = IndicatorHelp.DisplayTitle(id + " " + name);
        if (level is null)
            return title + " — horizon_historical.csv / 70_percent.csv not loaded.";

        var lines = new List<string> { title, $"Level: {level.Value:0.00}" };
        if (prevClose is > 0)
        {
            // A positive value means the level sits below the previous close. Example: close 50,
            // level 49 gives 2.00 and "2.00% below previous close".
            var distPct = (prevClose.Value - level.Value) / prevClose.Value * 100m;
            var side = distPct >= 0 ? "below previous close" : "above previous close";
            lines.Add($"Last: {prevClose.Value:0.00} ({Math.Abs(distPct):0.00}% {side}).");
        }

        // Only "slice" and "weekly" are recognised. Null or any other source gets the
        // file-fallback line.
        lines.Add(source switch
        {
            "slice" => "From today's session-slice 70% value area.",
            "weekly" => "Weekly POC (horizon_historical.csv / 70_percent.csv after 11:00 ET).",
            _ => "From horizon_historical.csv, else 70_percent.csv."
        });

        lines.Add(id switch
        {
            "VA" => "Price above VAH is extended through resistance.",
            "VL" => "Price below VAL is extended through support.",
            _ => "POC is where the most volume traded."
        });

        return string.Join("\n", lines);
    }

    public static string CorrelationTip(string id, CorrelationRow? row)
    {
        // The value is shown as text from the row without parsing.
        var name = NiceMetric(id, row?.Metric);
        var title = IndicatorHelp.DisplayTitle(id + " " + name);
        if (row is null)
            return title + " — horizon_historical.csv / correlation_data.csv not loaded.";

        return title + "\nValue: " + (row.Value ?? "—") +
               "\nYearly calc vs S&P 500 (not session data).";
    }

    // ---- Hover cards -----------------------

    /// <summary>Weekly analysis chips (R1–R11): the metric, the 1/2/3 band, the value /
    /// trend / industry the file reports, and the active band marked.</summary>
    public static string RiskChipTip(string id, AnalysisRow? row, DateTime? builtAt, string? file)
    {
        // The header is filled from the weekly cadence. BuiltLine and StaleFor derive the build
        // line and the stale flag from builtAt and file.
        var tip = new ChipTip
        {
            ChipId = id,
            Title = IndicatorHelp.DisplayTitle(id + " " + NiceMetric(id, row?.Metric)),
            Cadence = ChipCadence.Weekly,
            CadenceNote = "From company filings · fixed until the next weekly build",
            Updated = ChipTip.BuiltLine(ChipCadence.Weekly, builtAt, file),
            Stale = ChipTip.StaleFor(ChipCadence.Weekly, builtAt)
        };

        string? code = null;
        if (row is null)
        {
            tip.Note("Not in this week's analysis. Run Build Weekly Files.");
        }
        else
        {
            var rating = row.BasicRating ?? row.Rating;
            // Same digit test as RiskBlockTip. The code stays null when the row is missing, so no
            // swatch gets marked.
            code = rating is not null && rating.Trim().Length > 0 && char.IsDigit(rating.Trim()[0])
                ? rating.Trim()[0].ToString()
                : null;
            var band = BandPhrase(rating);
            // The row colour comes from Rating, so it matches the chip colour in the grid.
            tip.Row("Rating", code is null ? band : $"{band} ({code})", Rating(rating));
            // "-" and "N/A" are passed to Row as null.
            tip.Row("Value", row.Value == "-" ? null : row.Value);
            tip.Row("Trend", row.Trend is "-" or "N/A" ? null : row.Trend);
            tip.Row("vs industry", row.VsIndustry is "-" or "N/A" ? null : row.VsIndustry);
        }

        // All three band swatches are always added, with at most one marked as active.
        tip.Swatch(Rating("1"), "1 Strong", code == "1");
        tip.Swatch(Rating("2"), "2 Moderate", code == "2");
        tip.Swatch(Rating("3"), "3 Risky", code == "3");
        return tip.Encode();
    }

    /// <summary>Daily SR chip: sector, RS ratio and what it means, over the 20-day return.</summary>
    public static string SectorRsChipTip(string? industry, decimal? rsValue, string? color, DateTime? builtAt, string? file)
    {
        var tip = new ChipTip
        {
            ChipId = "SR",
            Title = IndicatorHelp.DisplayTitle("SR Sector relative strength"),
            Cadence = ChipCadence.Daily,
            CadenceNote = "20-day return vs the sector ETF · fixed for the session",
            Updated = ChipTip.BuiltLine(ChipCadence.Daily, builtAt, file),
            Stale = ChipTip.StaleFor(ChipCadence.Daily, builtAt)
        };

        // When nothing is loaded, Updated is cleared so no build time is shown for absent data.
        if (rsValue is null && string.IsNullOrWhiteSpace(color))
        {
            tip.Note("Not loaded yet. Run Build Daily Files.");
            tip.Updated = null;
        }
        else
        {
            // The fill may be the file colour rather than the band colour.
            var fill = SectorRsFill(color, rsValue);
            tip.Row("Sector", industry ?? "—");
            tip.Row("RS ratio", rsValue?.ToString("0.000") ?? "—", fill);
            tip.Row("Reading", rsValue switch
            {
                null => "—",
                > 1.08m => "Leading the sector",
                > 1.03m => "Slightly ahead of the sector",
                < 0.92m => "Lagging the sector",
                < 0.97m => "Slightly behind the sector",
                _ => "In line with the sector"
            });
            if (rsValue is { } v)
            {
                // Example: RS 1.05 gives 5.0% more, and RS 0.96 gives pct −4.0, shown as 4.0%
                // less.
                var pct = (v - 1m) * 100m;
                tip.Note(pct >= 0
                    ? $"Over 20 days this stock returned about {pct:0.0}% more than its sector ETF."
                    : $"Over 20 days this stock returned about {-pct:0.0}% less than its sector ETF.");
            }
        }

        // Each sample value sits inside its band, so SectorRsFill returns that band's colour. The
        // active mark uses rsValue even when a file colour overrides the row fill, and the edges
        // 1.03 and 0.97 count as in line, as in SectorRsFill.
        tip.Swatch(SectorRsFill(null, 1.10m), "> 1.08 Leading", rsValue is > 1.08m);
        tip.Swatch(SectorRsFill(null, 1.05m), "> 1.03 Ahead", rsValue is > 1.03m and <= 1.08m);
        tip.Swatch(SectorRsFill(null, 1.00m), "In line", rsValue is >= 0.97m and <= 1.03m);
        tip.Swatch(SectorRsFill(null, 0.95m), "< 0.97 Behind", rsValue is < 0.97m and >= 0.92m);
        tip.Swatch(SectorRsFill(null, 0.90m), "< 0.92 Lagging", rsValue is < 0.92m);
        return tip.Encode();
    }

    /// <summary>Daily session-profile chips (PC/WC/VA/VL): level, distance to last in
    /// dollars, % and ATRs, the ½-ATR near band, and where this stock sits on the slot's
    /// line — with a swatch per color state.</summary>
    public static string ProfileChipTip(
        string id, decimal? level, decimal? last, decimal? atr, string source,
        DateTimeOffset? sliceAt, DateTime? fileAt, string? file, int easternHour)
    {
        var title = IndicatorHelp.DisplayTitle(id + " " + NiceMetric(id, null));

        // For levels from a built file, the file name decides whether it is treated as daily or
        // historical.
        var cadence = FileCadence(file);
        var tip = new ChipTip { ChipId = id, Title = title };

        // Where the level comes from decides how often it actually moves.
        if (id == "WC" && source == "weekly")
        {
            tip.Cadence = ChipCadence.Weekly;
            tip.CadenceNote = "Weekly POC since 11:00 ET · color follows the live price";
        }
        else
        {
            tip.Cadence = ChipCadence.Live;
            tip.CadenceNote = source switch
            {
                "slice" => id == "WC"
                    ? "Today's session-slice POC · switches to the weekly POC at 11:00 ET"
                    : "Today's session-slice value area · color follows the live price",
                _ => "Using the built file level until 4 session-slice bars exist"
            };
        }

        // Slice levels get a recalculation line instead of a file build line, and no stale flag is
        // set for them.
        if (source == "slice")
            tip.Updated = sliceAt is { } t
                ? $"Level recalculated {t:h:mm tt} ET on the latest slice bar · color on every price tick"
                : "Level recalculated on each slice bar · color on every price tick";
        else
        {
            tip.Updated = ChipTip.BuiltLine(cadence, fileAt, file);
            tip.Stale = ChipTip.StaleFor(cadence, fileAt);
        }

        // Returns early after the title, cadence and Updated are set, so the header still renders
        // with no level.
        if (level is null)
        {
            tip.Note("Level not loaded yet (no slice bars and no built file).");
            return tip.Encode();
        }

        // Uses the same Profile call as the grid, so the Level row and the marked swatch match the
        // cell.
        var fill = Profile(last, level, id, atr);

        tip.Row("Level", level.Value.ToString("0.00"), fill);
        // Distance rows need a positive last price. Example: last 102, level 100, ATR 4 gives
        // "+2.00 (+1.96%) above · 0.5 ATR".
        if (last is { } lp && lp > 0)
        {
            var diff = lp - level.Value;
            var pct = diff / lp * 100m;
            var side = diff >= 0 ? "above" : "below";
            var atrs = atr is > 0 ? $" · {Math.Abs(diff) / atr.Value:0.0} ATR" : "";
            tip.Row("Last", lp.ToString("0.00"));
            tip.Row("Distance", $"{diff:+0.00;-0.00} ({pct:+0.00;-0.00}%) {side}{atrs}");
        }
        if (atr is > 0)
            tip.Row("Near band", $"±{0.5m * atr.Value:0.00} (½ ATR)");

        tip.Note(id switch
        {
            "VA" => "Value-area high: short-term resistance. Above it, price is extended.",
            "VL" => "Value-area low: short-term support. Below it, price is extended.",
            _ => "Point of control: the price with the most volume. Price tends to drift back to it."
        });

        // Swatches are matched against the fill string from Profile. A Missing fill marks none of
        // them.
        if (id == "VA")
        {
            tip.Swatch("#77DD77", "At the level", fill == "#77DD77");
            tip.Swatch("#FCFFA4", "Inside the value area", fill == "#FCFFA4");
            tip.Swatch("#FF6D6D", "Extended above", fill == "#FF6D6D");
        }
        else if (id == "VL")
        {
            tip.Swatch("#77DD77", "At the level", fill == "#77DD77");
            tip.Swatch("#FCFFA4", "Inside the value area", fill == "#FCFFA4");
            tip.Swatch("#FF6D6D", "Extended below", fill == "#FF6D6D");
        }
        else
        {
            tip.Swatch("#77DD77", "At the POC", fill == "#77DD77");
            tip.Swatch("#90EE90", "Below the POC", fill == "#90EE90");
            tip.Swatch("#FFB347", "Extended above", fill == "#FFB347");
            // These high-priced extended colours come only from the ATR branch of Profile, so an
            // extra marked swatch is added when one occurs.
            if (fill is "#FCFFA4" or "#E8F5E9")
                tip.Swatch(fill, "Extended above (high-priced)", true);
        }

        return tip.Encode();
    }

    /// <summary>Historical correlation chips (C1/C3/C5): the value, what its band means in plain
    /// English, and the active band marked.</summary>
    public static string CorrelationChipTip(string id, CorrelationRow? row, DateTime? builtAt, string? file)
    {
        var tip = new ChipTip
        {
            ChipId = id,
            Title = IndicatorHelp.DisplayTitle(id + " " + NiceMetric(id, row?.Metric)),
            Cadence = ChipCadence.Historical,
            CadenceNote = "Prior year vs the S&P 500 · not session data",
            Updated = ChipTip.BuiltLine(ChipCadence.Historical, builtAt, file),
            Stale = ChipTip.StaleFor(ChipCadence.Historical, builtAt)
        };

        // Parsing is loose, so values such as "12.5%" still give a number.
        var value = ParseNumber(row?.Value);
        if (row is null || value is null)
        {
            tip.Note("Not loaded yet. Run Build Historical Files.");
            // If the row exists but its value is unreadable, the build line is kept. A missing row
            // clears it.
            tip.Updated = row is null ? null : tip.Updated;
        }
        else
        {
            // A colour supplied by the file wins over the computed band colour.
            var fill = string.IsNullOrWhiteSpace(row.Color)
                ? CorrelationFill(id, value)
                : row.Color;
            var v = value.Value;

            switch (id.ToUpperInvariant())
            {
                case "C3":
                    tip.Row("Beta", v.ToString("0.00"), fill);
                    tip.Row("Means", v < 0.8m ? "Calmer than the market" :
                                      v < 1.3m ? "Moves about with the market" :
                                      "More volatile than the market");
                    // Example: beta 1.5 gives "about a 1.5% move here".
                    tip.Note($"A 1% move in the S&P 500 has meant about a {v:0.0}% move here.");
                    break;
                case "C5":
                    tip.Row("Alpha", v.ToString("+0.0;-0.0") + "%", fill);
                    tip.Row("Means", v > 5m ? "Beat the market after adjusting for beta" :
                                      v > 0m ? "Slightly ahead of the market" :
                                      v > -2m ? "Roughly in line with the market" :
                                      "Trailed the market after adjusting for beta");
                    tip.Note("Return beyond what its beta alone would predict, over the prior year.");
                    break;
                default:
                    tip.Row("Correlation", v.ToString("0.00"), fill);
                    tip.Row("Means", v > 0.70m ? "Moves closely with the S&P 500" :
                                      v > 0.40m ? "Partly follows the S&P 500" :
                                      "Mostly moves on its own");
                    tip.Note("1.00 = moves in lockstep with the index; 0 = no relationship.");
                    break;
            }
        }

        // Swatches are built whether or not data loaded. Comparisons on a null value are false, so
        // none is marked then. Ids other than C3 and C5 use the C1 bands.
        switch (id.ToUpperInvariant())
        {
            case "C3":
                tip.Swatch(CorrelationFill("C3", 0.5m), "< 0.8 Calm", value is < 0.8m);
                tip.Swatch(CorrelationFill("C3", 1.0m), "0.8–1.3 Market-like", value is >= 0.8m and < 1.3m);
                tip.Swatch(CorrelationFill("C3", 2.0m), "≥ 1.3 Volatile", value is >= 1.3m);
                break;
            case "C5":
                tip.Swatch(CorrelationFill("C5", 6m), "> 5% Strong", value > 5m);
                tip.Swatch(CorrelationFill("C5", 1m), "> 0% Ahead", value is > 0m and <= 5m);
                tip.Swatch(CorrelationFill("C5", -1m), "In line", value is > -2m and <= 0m);
                tip.Swatch(CorrelationFill("C5", -5m), "≤ −2% Trailing", value <= -2m);
                break;
            default:
                tip.Swatch(CorrelationFill("C1", 0.8m), "> 0.70 Tight", value > 0.70m);
                tip.Swatch(CorrelationFill("C1", 0.5m), "> 0.40 Partial", value is > 0.40m and <= 0.70m);
                tip.Swatch(CorrelationFill("C1", 0.1m), "≤ 0.40 Independent", value <= 0.40m);
                break;
        }

        return tip.Encode();
    }

    /// <summary>
    /// A file name containing "daily" in any case counts as daily. Any other name, including null,
    /// counts as historical.
    /// </summary>
    private static ChipCadence FileCadence(string? file) =>
        file is not null && file.Contains("daily", StringComparison.OrdinalIgnoreCase)
            ? ChipCadence.Daily
            : ChipCadence.Historical;

    public static string CorrelationFill(string id, decimal? value)
    {
        if (value is null)
            return Missing;
        var v = value.Value;

        // For beta, a low value counts as good: below 0.8 is green and 1.3 or more is red. Ids
        // other than C3 and C5 fall through to the C1 correlation bands below.
        if (id.Equals("C3", StringComparison.OrdinalIgnoreCase))
        {
            if (v < 0.8m) return "#006400";
            if (v < 1.3m) return "#FCFFA4";
            return "#FF6666";
        }

        if (id.Equals("C5", StringComparison.OrdinalIgnoreCase))
        {
            if (v > 5m) return "#006400";
            if (v > 0m) return "#77DD77";
            if (v > -2m) return "#FCFFA4";
            return "#FF6666";
        }

        // C1 correlation
        if (v > 0.70m) return "#006400";
        if (v > 0.40m) return "#FCFFA4";
        return "#FF6666";
    }

    public static decimal? ParseNumber(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var s = raw.Trim();
        var i = 0;
        // Reads only a leading number: an optional sign, then digits and dots. Examples: "12.5%"
        // gives 12.5, "-0.8 weak" gives −0.8 and "N/A" gives null.
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;

        // Returns null when nothing was consumed or only a sign was.
        if (i == 0 || i == 1 && (s[0] == '-' || s[0] == '+'))
            return null;

        // Invariant culture makes "." the decimal point whatever the machine's locale.
        return decimal.TryParse(s[..i], NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Lookups ignore case, so "r1" resolves like "R1". NiceMetric prefers these names over metric
    /// text found in the files.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RiskNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["R1"] = "Composite risk",
        ["R2"] = "Z-Score / O-Score mix",
        ["R3"] = "Debt-to-equity",
        ["R4"] = "Profitability (ROA / EBIT)",
        ["R5"] = "Solvency (liquidity / leverage / current)",
        ["R6"] = "ROA",
        ["R7"] = "EBIT ratio",
        ["R8"] = "Altman Z-Score",
        ["R9"] = "Ohlson O-Score",
        ["R10"] = "Liquidity ratio",
        ["R11"] = "Leverage ratio",
        ["SM"] = "Daily SMA20 / SMA200",
        ["RS"] = "Relative Strength Index (14)",
        ["BR"] = "Breakout risk (S1 / S2 / Fib)",
        ["VS"] = "Volume surge vs 30-bar median",
        ["BB"] = "Bollinger squeeze / break",
        ["SR"] = "Sector relative strength vs sector ETF (20-day)",
        ["E1"] = "Composite earnings quality",
        ["E2"] = "Beneish M-Score",
        ["E3"] = "SGAI / DEPI (index-based detection)",
        ["E4"] = "Sloan accrual ratio",
        ["E5"] = "SGAI",
        ["E6"] = "DEPI",
        ["S1"] = "Composite quality",
        ["S2"] = "ROA / ROE",
        ["S3"] = "Gross margin / asset turnover",
        ["S4"] = "R&D / Capex / P/E",
        ["S5"] = "Net margin",
        ["S6"] = "Gross margin change",
        ["S7"] = "Asset turnover change",
        ["S8"] = "R&D to sales",
        ["S9"] = "Capex to sales",
        ["S10"] = "EPS variance",
        ["S11"] = "Net margin change",
        ["S12"] = "EPS CAGR",
        ["S13"] = "FCF yield",
        ["S14"] = "Revenue growth",
        ["M1"] = "Composite market",
        ["M2"] = "Market cap",
        ["M3"] = "Average volume",
        ["M4"] = "Free float %",
        ["M5"] = "Dividend yield",
        ["M6"] = "Beta",
        ["C1"] = "Correlation vs S&P 500 (1y)",
        ["C3"] = "Beta vs S&P 500 (1y)",
        ["C5"] = "Alpha vs S&P 500 (1y %)",
        ["PC"] = "Point of control (70% volume profile)",
        ["WC"] = "Weekly point of control",
        ["VA"] = "Value area high (resistance)",
        ["VL"] = "Value area low (support)",
        ["WR"] = "Williams %R (14)",
        ["FAV"] = "Favorite (watchlist.csv)",
        ["RT"] = "Right of ticker",
        ["RP"] = "Right of price"
    };

    private static string NiceMetric(string id, string? metric)
    {
        if (RiskNames.TryGetValue(id, out var name))
            return name;
        // The file's metric text is used only when the id is not in the table and the text is
        // neither blank nor just the id again.
        return string.IsNullOrWhiteSpace(metric) || metric.Equals(id, StringComparison.OrdinalIgnoreCase) ? id : metric;
    }

    private static string BandPhrase(string? rating)
    {
        if (string.IsNullOrWhiteSpace(rating))
            return "unknown";
        // A rating that doesn't start with 1, 2 or 3 is returned as its original text, for example
        // "Strong".
        return rating.Trim()[0] switch
        {
            '1' => "Strong",
            '2' => "Moderate",
            '3' => "Risky",
            _ => rating
        };
    }

    private static bool TryRatingNumber(IReadOnlyDictionary<string, string> ratings, string id, out int n)
    {
        n = 0;
        // A missing or blank entry returns false with n left at 0.
        if (!ratings.TryGetValue(id, out var raw) || string.IsNullOrWhiteSpace(raw))
            return false;

        // Only the first space-separated token is parsed. Examples: "2 Moderate" gives 2 and true,
        // while "4" parses but fails the range check and "Strong" fails to parse.
        var part = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        return int.TryParse(part, out n) && n is >= 1 and <= 3;
    }
}
