using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace JalteTo.Core.Display
{
    /// <summary>
    /// Builds the hover cards for the chart chips. The price target is M7 from current_data.csv.
    /// </summary>
    public static class IconTips
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A signed move, for example "-0.68 (-0.8%)".</summary>
        static string Signed(decimal diff, decimal basis)
        {
            // A zero basis would divide by zero, so only the absolute move is shown, e.g. "+1.25"
            // with no percentage.
            if (basis == 0m) return diff.ToString("+0.00;-0.00", Inv);
            // Interpolation here uses the current culture, unlike the zero-basis branch. With diff
            // -0.68 and basis 85 this reads "-0.68 (-0.80%)".
            return $"{diff:+0.00;-0.00} ({diff / basis * 100m:+0.00;-0.00}%)";
        }

        /// <summary>Split a many_stats meaning into its short form and its plain-English gloss.</summary>
        static (string Short, string Plain) Split(string meaning)
        {
            var text = meaning.Trim();
            // Only a spaced em dash splits the text, so a plain hyphen or an unspaced dash leaves
            // the whole meaning as the short form with no gloss.
            var dash = text.IndexOf(" — ", StringComparison.Ordinal);
            if (dash < 0) return (text.TrimEnd('.'), null);
            // The offset of 3 skips the space, the dash and the second space.
            var plain = text.Substring(dash + 3).Trim();
            return (text.Substring(0, dash).TrimEnd('.'),
                    plain.Length == 0 ? null : char.ToUpperInvariant(plain[0]) + plain.Substring(1));
        }

        /// <summary>
        /// The Last vs price target chip. The target is M7 from current_data.csv.
        /// </summary>
        /// <param name="last">Last price.</param>
        /// <param name="target">M7 price target.</param>
        /// <param name="source">Where the last price came from ('tradier', 'alpaca', 'tiingo', 'fmp' or 'file').</param>
        /// <param name="lastAt">When the last price arrived.</param>
        /// <param name="targetAt">When the target file was written.</param>
        /// <param name="targetFile">The file named in the footer, for example current_data.csv.</param>
        public static string PriceTarget(decimal? last, decimal? target, string source,
                                         DateTimeOffset? lastAt, DateTime? targetAt,
                                         string targetFile)
        {
            var from = string.IsNullOrWhiteSpace(source) ? "file" : source;
            // Only a named feed counts as polled. "file", "daily close" and "saved files" mark a
            // file-based last price, which turns off the live cadence and the last-price time in
            // the footer.
            var polled = from != "file" && from != "daily close" && from != "saved files";
            var card = new ChipTip
            {
                Title = "Last vs price target",
                Cadence = polled ? ChipCadence.Live : ChipCadence.Daily,
                CadenceNote = polled ? "Live last · target (M7) from Build Daily Files"
                                     : "Last from the data files · target (M7) from Build Daily Files",
            };
            // A zero or negative last is treated as not loaded, and the card is returned before
            // the target is read, so it has no footer and no stale flag.
            if (last is null || last <= 0m) { card.Note("Last price not loaded yet."); return card.Encode(); }

            card.Row("Last", $"{last.Value:0.00} · {Nice(from)}", null);
            // The zone is worked out before the target check and is also passed a null or low
            // target, so the legend and fill lookups can rely on the key alone.
            var zone = PriceHighlights.KeyFor(last.Value, target);
            // Targets of $10 or less are rejected along with a missing one, matching the note
            // shown below.
            if (target is null || target <= 10m)
            {
                card.Row("Target", "not loaded", null);
                card.Note("No usable M7 target (missing or ≤ $10). Run Build Daily Files.");
            }
            else
            {
                // Last over target as a percentage. With last 42.50 and target 50.00 this is
                // 85.0%.
                var pct = last.Value / target.Value * 100m;
                card.Row("Target", $"{target.Value:0.00} (M7)", null);
                card.Row("Last / target", $"{pct:0.0}%", PriceHighlights.FillFor(zone));
                card.Row("Reading", FileColors.PriceTargetZone(last.Value, target).TrimEnd('.'), null);
                // The row label flips to "Over target" once last is above target. The move is
                // measured against last, so it reads as the upside from the current price.
                card.Row(target.Value >= last.Value ? "Upside" : "Over target", Signed(target.Value - last.Value, last.Value), null);

                // The legend is the tile's own zones, one swatch a line, with the current zone lit.
                foreach (var side in PriceHighlights.Zones.Where(z => z.Key != "none"))
                {
                    var label = side.Label;
                    // The swatch uses only the text inside the first parenthesis of a zone label.
                    // Labels with no parenthesis, or one at position 0, are used whole.
                    var paren = label.IndexOf('(');
                    card.Swatch(PriceHighlights.FillFor(side.Key),
                                paren > 0 ? label.Substring(paren + 1).TrimEnd(')') : label,
                                string.Equals(side.Key, zone, StringComparison.OrdinalIgnoreCase));
                }
            }
            // The last-price time is only shown for polled sources. Its hour is formatted with the
            // current culture.
            var lastPart = polled && lastAt is { } la ? $"Last {la:h:mm:ss tt} ET" : null;
            var targetPart = targetAt is { } ta ? "target " + ChipTip.BuiltLine(ChipCadence.Daily, ta, targetFile) : null;
            // Parts that are null are dropped, so the footer can be one part or empty, with no
            // stray separator.
            card.Updated = string.Join(" · ", new[] { lastPart, targetPart }.Where(p => p is not null));
            // Staleness follows only the target file's age, never the age of the last price.
            card.Stale = ChipTip.StaleFor(ChipCadence.Daily, targetAt, null);
            return card.Encode();
        }

        /// <summary>The data source, written the way the poll worker names it ('Tradier', 'Alpaca', 'Tiingo').</summary>
        static string Nice(string source) => source.ToLowerInvariant() switch
        {
            "tradier" => "Tradier",
            "alpaca"  => "Alpaca",
            "tiingo"  => "Tiingo",
            "fmp"     => "FMP",
            "file" or "saved files" => "file",
            _         => source,
        };

        /// <summary>
        /// The WR chip. Williams %R is computed from the session-slice bars, so the
        /// chip reads them, not current_data.csv.
        /// </summary>
        /// <param name="wr">Williams %R (14), null until enough bars exist.</param>
        /// <param name="live">True when based on session-slice bars, false when falling back to current_data.csv.</param>
        /// <param name="bars">Bars in use.</param>
        /// <param name="barsLabel">What the bars are, for example "5m Chart bars".</param>
        public static string Williams(decimal? wr, bool live, int bars, string barsLabel, decimal? high, decimal? low)
        {
            var card = new ChipTip
            {
                ChipId = "WR",
                Title = IndicatorHelp.DisplayTitle("WR Williams %R (14)"),
                Cadence = live ? ChipCadence.Live : ChipCadence.Daily,
                CadenceNote = live ? "Last 14 session-slice bars · live last as the close"
                                   : "From current_data.csv until session-slice bars arrive",
            };
            var fill = FileColors.WilliamsFill(wr);
            if (wr is null)
            {
                // The card asks for at least 6 bars here even though the title names a 14-bar
                // window.
                card.Note("Not loaded (needs High / Low / Close for at least 6 bars).");
            }
            else
            {
                card.Row("%R", wr.Value.ToString("0.0", Inv), fill);
                card.Row("Reading", FileColors.WilliamsZone(wr).TrimEnd('.'), null);
                if (high is { } hi && low is { } lo)
                    card.Row("Range", $"high {hi:0.00} · low {lo:0.00}", null);
                if (live)
                    card.Row("Bars", $"{Math.Min(14, bars)} {barsLabel ?? "slice bars"}", null);
            }

            // One swatch per band, the band holding the current value lit.
            card.Swatch(FileColors.WilliamsFill(-10m), "≥ −20", wr is >= -20m);
            card.Swatch(FileColors.WilliamsFill(-30m), "≥ −40", wr is < -20m and >= -40m);
            card.Swatch(FileColors.WilliamsFill(-50m), "Neutral", wr is < -40m and >= -60m);
            card.Swatch(FileColors.WilliamsFill(-70m), "≤ −60", wr is < -60m and >= -80m);
            // A null %R matches no pattern, so no swatch is lit.
            card.Swatch(FileColors.WilliamsFill(-90m), "≤ −80", wr is < -80m);

            return card.Encode();
        }

        /// <summary>
        /// The same chip before there are enough bars.
        /// </summary>
        public static string WilliamsWaiting(int have, int need, string barsLabel)
        {
            var card = new ChipTip
            {
                ChipId = "WR",
                Title = IndicatorHelp.DisplayTitle("WR Williams %R (14)"),
                Cadence = ChipCadence.Live,
                CadenceNote = $"Waits for enough session-slice bars (Thresholds → Williams)",
            };
            card.Row("Status", "Waiting for bars", null);
            card.Row("Bars", $"{have} of {need} {barsLabel ?? "slice bars"}", null);
            card.Note("WR oversold / overbought setups stay off until then (no file value is used).");
            return card.Encode();
        }

        /// <summary>
        /// A glyph that sits to the right of the ticker on the chart. These fire
        /// on the tick, so the chip is live.
        /// </summary>
        /// <param name="key">rtBreakout, rtFailedBreak, rtBreakdown or rtStretch.</param>
        /// <param name="level">The VAH for breakout and failed break, VAL for breakdown and stretch.</param>
        public static string RightOfTicker(string key, string glyph, string meaning, decimal last, decimal level, decimal rel, decimal? atr)
        {
            var (shortForm, plain) = Split(meaning);
            var card = new ChipTip { Title = glyph + "  " + shortForm,
                                     Cadence = ChipCadence.Live, CadenceNote = "Right of ticker · checked on every price tick" };
            // Any key other than rtBreakdown or rtStretch is measured against VAH.
            var levelName = key is "rtBreakdown" or "rtStretch" ? "VAL" : "VAH";
            card.Row("Last", last.ToString("0.00", Inv), null);
            card.Row(levelName, $"{level:0.00} · {Signed(last - level, level)}", null);
            // This row is skipped when ATR is missing or not positive, which avoids a divide by
            // zero. With a gap of 1.50 and ATR 2.00 it shows 0.8 ATR.
            if (atr is > 0m) card.Row("Distance", $"{Math.Abs(last - level) / atr.Value:0.0} ATR", null);
            card.Row("Rel volume", $"{rel:0.00}x" + (key switch
            {
                "rtBreakout"   => " (needs > 2.0x)",
                "rtFailedBreak"=> " (needs > 1.6x)",
                "rtBreakdown"  => " (needs > 1.5x)",
                _              => "",
            }), null);
            card.Note(plain);

            var profile = ProfileIconStyle.Current;
            card.Swatch(profile.GlyphFor("rtBreakout"),    "VAH breakout",   key == "rtBreakout");
            card.Swatch(profile.GlyphFor("rtFailedBreak"), "Failed breakout", key == "rtFailedBreak");
            card.Swatch(profile.GlyphFor("rtBreakdown"),   "VAL breakdown",   key == "rtBreakdown");
            card.Swatch(profile.GlyphFor("rtStretch"),     "Overextended",    key == "rtStretch");
            return card.Encode();
        }

        /// <summary>
        /// A glyph to the right of the LAST price — VWAP when it is set, else
        /// the POC. Live: it turns the moment price crosses the line.
        /// </summary>
        public static string RightOfPrice(string glyph, string color, decimal last, decimal level, string kind, decimal? atr)
        {
            // The direction depends only on the exact glyph "↑". Any other glyph reads as below.
            var up = glyph == "↑";
            // Any kind other than exactly "vwap" is described as the POC.
            var vwap = kind == "vwap";
            var card = new ChipTip { Title = glyph + "  " + (vwap ? (up ? "Above VWAP" : "Below VWAP") : "POC magnet"),
                                     Cadence = ChipCadence.Live, CadenceNote = "Right of price · checked on every price tick" };
            card.Row("Last", last.ToString("0.00", Inv), null);
            card.Row(vwap ? "VWAP" : "POC", $"{level:0.00} · {Signed(last - level, level)}"
                     + (atr is > 0m ? $" · {Math.Abs(last - level) / atr.Value:0.0} ATR" : ""), color);
            card.Note(vwap
                ? (up ? "Holding over session VWAP — buyers in control of the day so far."
                      : "Holding under session VWAP — sellers in control of the day so far.")
                : (up ? "Just above the point of control — price tends to drift back to it."
                      : "Just below the point of control — price tends to drift back to it."));
            // The four arrow colours are themselves the legend for this cluster.
            card.Swatch("#00CC88", "↑ above POC", !vwap && up);
            card.Swatch("#FF6666", "↓ below POC", !vwap && !up);
            card.Swatch("#006400", "↑ above VWAP",  vwap && up);
            card.Swatch("#8B0000", "↓ below VWAP",  vwap && !up);
            return card.Encode();
        }

        /// <summary>
        /// A named Alert slot glyph — the text rides in the existing `meaning` cell.
        /// </summary>
        public static string NamedSlot(string slot, string glyph, string meaning, ChipCadence cadence = ChipCadence.Live)
        {
            var (shortForm, plain) = Split(meaning);
            // An empty ChipId marks the card as a slot card rather than one tied to an indicator
            // chip.
            var card = new ChipTip { ChipId = "", Title = glyph + "  " + shortForm,
                                     Cadence = cadence, CadenceNote = $"Slot {slot} · {FileColors.SlotTitle(slot)}" + (cadence == ChipCadence.Live ? "" : " · from the data files") };
            card.Note(plain);
            return card.Encode();
        }

        /// <summary>A watchlist membership chip.</summary>
        public static string Watchlist(string glyph, string color, string listName, IReadOnlyList<string> alsoIn)
        {
            var card = new ChipTip { Title = "Watchlist", CadenceNote = "flux_watchlists.json" }
                .Badge("LIST", "#3D6E8C");
            // A blank glyph is taken to mean the ticker is in no list, whatever listName holds.
            if (string.IsNullOrWhiteSpace(glyph))
            {
                card.Note("Not in a watchlist.");
                card.Foot = "Click to add this ticker to a list";
                return card.Encode();
            }
            card.Row("List", string.IsNullOrWhiteSpace(listName) ? "—" : listName, null);
            card.Row("Icon", glyph, string.IsNullOrWhiteSpace(color) ? null : color);
            if (alsoIn is { Count: > 0 }) card.Row("Also in", string.Join(", ", alsoIn), null);
            card.Foot = "Click to change list, glyph or color";
            return card.Encode();
        }

        /// <summary>The upcoming-earnings warning, keyed off the EarnC date.</summary>
        public static string Earnings(DateOnly? date, string when, string eps, DateTime? builtAt, string file)
        {
            // Today is taken from the local machine clock, so the day count changes at local
            // midnight.
            var today = DateOnly.FromDateTime(DateTime.Now);
            // The difference in day numbers gives whole calendar days. Earnings on Friday seen on
            // Wednesday gives 2.
            var days = date is { } d ? d.DayNumber - today.DayNumber : (int?)null;
            var card = new ChipTip
            {
                Title = days switch { < 0 => "Earnings reported", 0 => "Earnings today",
                                      1 => "Earnings tomorrow", null => "Earnings within 10 days",
                                      _ => $"Earnings in {days} days" },
                Cadence = ChipCadence.Weekly,
                CadenceNote = "From upcoming_earnings.csv",
                Updated = builtAt is { } b ? ChipTip.BuiltLine(ChipCadence.Weekly, b, file) : null,
                Stale = ChipTip.StaleFor(ChipCadence.Weekly, builtAt, null),
            };
            if (date is { } dd)
                card.Row("Date", dd.ToString("ddd MMM d", Inv) + (string.IsNullOrWhiteSpace(when) ? "" : " · " + when), null);
            card.Row("EPS est.", eps, null);
            card.Note("Expect wider ranges and gap risk around the report.");
            return card.Encode();
        }

        /// <summary>A price poll that found nothing new for one ticker.</summary>
        public static string PollMiss(string ticker, string why, DateTimeOffset at, DateTimeOffset? lastGood, int misses)
        {
            var card = new ChipTip { Title = "Price not updated", CadenceNote = $"{ticker} had no new price on the last poll" }
                .Badge("DELAYED", "#B7791F");
            card.Row("Last poll", at.ToString("h:mm:ss tt", Inv), null);
            // why must be non-empty. An empty string makes why[0] throw.
            card.Row("Reason", char.ToUpperInvariant(why[0]) + why[1..], null);
            card.Row("Last good", lastGood is { } g ? $"{g:h:mm:ss tt} · {ChipTip.Age(g)}" : "none this session", null);
            card.Row("Showing", "the previous price", null);
            // Fewer than 3 misses in a row leave Stale unset, so a single missed poll does not
            // flag the card.
            if (misses >= 3) card.Stale = $"{misses} polls in a row without a price.";
            card.Foot = "Clears when the next poll returns a price";
            return card.Encode();
        }

        /// <summary>The chat unread badge.</summary>
        public static string Chat(string ticker, int posts, DateTimeOffset? latestAt, string latestUser)
        {
            var card = new ChipTip { Title = "$" + ticker + " chat", CadenceNote = "Community comments on this ticker" }
                .Badge("COMMUNITY", "#2F6FB3");
            card.Row("In Discussion", posts switch
            { 0 => "no recent posts loaded", 1 => "1 recent post", _ => posts + " recent posts" }, null);
            if (latestAt is { } at)
                card.Row("Latest", (string.IsNullOrWhiteSpace(latestUser) ? "" : "@" + latestUser + " · ") + ChipTip.Age(at), null);
            card.Foot = "Click to open the chat";
            return card.Encode();
        }
    }

    /// <summary>One ⓘ button's worth of help.</summary>
    public sealed class IndicatorHelpCard
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string What { get; init; } = "";
        public string How { get; init; } = "";
        public string Read { get; init; } = "";
        public string Source { get; init; } = "";
    }
}
