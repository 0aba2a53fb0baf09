/*
 * Works out which icon shows in each named header slot from price, value-area levels, ATR, VWAP,
 * relative volume, recent bars and several flags. EvaluateAll feeds every candidate into one
 * Offers collector: the data-fed icons first, then the bag, support/resistance and trap/absorption
 * rules, then a predicted move. Resolve keeps one winner per slot, chosen by priority and then by
 * the order of adding, and lists the losers in the winner's tip. Evaluate returns only the slot
 * map, while EvaluateAll also returns the set of rule keys that fired.
 */
using JalteTo.Core.Files;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Display;

/// <summary>
/// The fixed named-icon slots evaluated from rules (AS/AQ/QP1/AE are data-fed).
/// When several rules want the same slot, the highest-priority offer wins and the others are listed in its tip.
/// </summary>
public static class NamedIcons
{
    /// <summary>
    /// Percent, not a fraction: the chop rule needs price more than 0.3% away from POC.
    /// </summary>
    public static readonly decimal ChopMinPocDistPct = 0.3m;

    /// <summary>
    /// Same evaluation as EvaluateAll, with the fired-rule set discarded.
    /// </summary>
    public static Dictionary<string, HeaderIcon?> Evaluate(
        decimal last,
        decimal? vah, decimal? val, decimal? poc, decimal? atr, decimal? vwap,
        decimal relVolume,
        IReadOnlyList<OhlcBar> bars,
        bool failedRetail, bool wash,
        string vsLabel, string? vsFill,
        bool bbBullBreak, decimal? priceTarget,
        HeaderIcon? dailyMove, HeaderIcon? news, HeaderIcon? split,
        BandWatchIcon? band) =>
        EvaluateAll(last, vah, val, poc, atr, vwap, relVolume, bars, failedRetail, wash,
                vsLabel, vsFill, bbBullBreak, priceTarget, dailyMove, news, split, band)
            .Slots;

    public static NamedIconResult EvaluateAll(
        decimal last,
        decimal? vah, decimal? val, decimal? poc, decimal? atr, decimal? vwap,
        decimal relVolume,
        IReadOnlyList<OhlcBar> bars,
        bool failedRetail, bool wash,
        string vsLabel, string? vsFill,
        bool bbBullBreak, decimal? priceTarget,
        HeaderIcon? dailyMove, HeaderIcon? news, HeaderIcon? split,
        BandWatchIcon? band)
    {
        // One collector shares a single sequence counter, so the order of the Add calls below
        // decides ties between offers of equal priority.
        var offers = new Offers();

        // Data-fed slots first (same slot arbitration as rule icons).
        offers.Add("AS", null, dailyMove, null);
        // Data-fed offers pass no rule key, so they never enter the fired set and are ranked by
        // NamedIconPriority.For(null); a null icon adds nothing to its slot.
        offers.Add("AQ", null, news, null);
        offers.Add("QP1", null, split, null);
        if (band is not null)
        {
            var b = band.Value;
            offers.Add("AE", null, new HeaderIcon
            {
                Glyph = b.Glyph,
                Color = b.Color,
                Tip = IconTips.NamedSlot("AE", b.Glyph, $"{b.Phase} at {b.LevelType}.", ChipCadence.Live),
            }, null);
        }

        // Order matters for ties: bag offers to SP1 come before rejectVal and trap offers to the
        // same slot.
        PutBags(offers, last, vwap, vsLabel, failedRetail, bbBullBreak, priceTarget);
        PutSupportResistance(offers, last, vah, val, poc, atr, relVolume, bars);
        PutTrapAndAbsorption(offers, failedRetail, wash, vsLabel, vsFill);

        // Predicted move.
        var transfer = PredictedMove.Evaluate(bars, 12);
        if (transfer is not null)
        {
            var tr = transfer.Value;
            // The predicted move picks its own slot; underscores in the label become spaces and
            // the percent always carries a sign, so 1.5 shows as "+1.50%".
            offers.Add(tr.Slot, null, new HeaderIcon
            {
                Glyph = tr.Glyph,
                Color = tr.Color,
                Tip = IconTips.NamedSlot(tr.Slot, tr.Glyph, $"Predicted {tr.Label.Replace('_', ' ')} {tr.ProjectedPct:+0.00;-0.00}%. Score {tr.Score:0.00}.", ChipCadence.Live),
            }, null);
        }

        return offers.Resolve();
    }

    /// Surface the firing-but-lost rules in the winner's hover so the operator still sees them,
    /// each as its glyph and meaning.
    private static string AlsoFiring(string tip, IReadOnlyList<string> also)
    {
        // A structured chip tip gets an extra row joined with " · "; any other tip gets a plain
        // text line joined with "; ".
        var decoded = ChipTip.Decode(tip);
        if (decoded is not null)
        {
            decoded.Row("Also firing", string.Join(" · ", also));
            return decoded.Encode();
        }

        return $"{tip}\nAlso firing: {string.Join("; ", also)}";
    }

    private sealed class Offers
    {
        /// <summary>
        /// Slot names are matched case-insensitively, so "sp1" and "SP1" compete for the same slot.
        /// </summary>
        private readonly Dictionary<string, List<(int Priority, int Seq, string? RuleKey, HeaderIcon Icon, string Meaning)>> _bySlot
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds every rule key offered, even when its icon was null; unlike slots, keys are
        /// compared case-sensitively.
        /// </summary>
        private readonly HashSet<string> _fired = new(StringComparer.Ordinal);
        private int _seq;

        public void Add(string slot, string? ruleKey, HeaderIcon? icon, string? meaning)
        {
            // Recorded before the null check, so a rule counts as fired even when it offered no
            // icon.
            if (ruleKey is not null) _fired.Add(ruleKey);
            if (icon is null) return;
            if (!_bySlot.TryGetValue(slot, out var list))
                _bySlot[slot] = list = new List<(int, int, string?, HeaderIcon, string)>();
            list.Add((NamedIconPriority.For(ruleKey), _seq++, ruleKey, icon, meaning ?? ""));
        }

        public NamedIconResult Resolve()
        {
            var result = new Dictionary<string, HeaderIcon?>(StringComparer.OrdinalIgnoreCase);
            // Every known slot appears in the result, null when nothing was offered for it.
            foreach (var s in NamedSlotIds.All) result[s] = null;

            foreach (var (slot, offers) in _bySlot)
            {
                // Highest priority first, earliest offer among equals: with two priority-5 offers
                // at Seq 3 and Seq 1, the Seq 1 offer wins.
                var ranked = offers
                    .OrderByDescending(o => o.Priority)
                    .ThenBy(o => o.Seq)
                    .ToList();
                var win = ranked[0];
                // Losers with the winner's own rule key are left out, such as the second "squeeze"
                // offer to SP2; Distinct collapses repeated glyph-and-meaning texts.
                var similar = ranked.Skip(1)
                    .Where(o => o.RuleKey is null || o.RuleKey != win.RuleKey)
                    .Select(o => o.Icon.Glyph + (string.IsNullOrWhiteSpace(o.Meaning) ? "" : " " + o.Meaning))
                    .Distinct()
                    .ToList();
                // A new icon is built only when there are losers to list; it keeps the winner's
                // key, glyph and color.
                result[slot] = similar.Count == 0
                    ? win.Icon
                    : new HeaderIcon
                    {
                        Key = win.Icon.Key,
                        Glyph = win.Icon.Glyph,
                        Color = win.Icon.Color,
                        Tip = AlsoFiring(win.Icon.Tip, similar),
                    };
            }

            return new NamedIconResult { Slots = result, Fired = _fired };
        }
    }

    // SP1 bags.
    private static void PutBags(
        Offers offers,
        decimal last,
        decimal? vwap,
        string vsLabel,
        bool failedRetail,
        bool bbBullBreak,
        decimal? priceTarget)
    {
        if (vsLabel == "AV")
            OfferProfile(offers, "SP1", "accumBag", "Accumulation bag — bullish absorption.");
        // Needs last below VWAP by more than Th.IconBagholderPct percent: with VWAP 10 and a
        // setting of 2, last must be under 9.80.
        if (failedRetail && vwap is { } vw && vw > 0
            && last < vw * (1 - Th.IconBagholderPct / 100m))
            OfferProfile(offers, "SP1", "bagholder", "Bagholder — failed retail under VWAP.");
        // Needs last more than 2% over the target: a target of 50 requires last above 51.
        if (bbBullBreak && priceTarget is { } tg && tg > 0 && last > tg * 1.02m)
            OfferProfile(offers, "SP1", "secureBag", "Secure bag — BB bull break above target.");
    }

    // Support/resistance around the value area.
    private static void PutSupportResistance(
        Offers offers,
        decimal last,
        decimal? vah, decimal? val, decimal? poc, decimal? atr, decimal rel,
        IReadOnlyList<OhlcBar> bars)
    {
        // Percent distance from a level: last 101 against 100 gives 1. A missing or non-positive
        // level gives 999, so every nearness test fails.
        decimal DistPct(decimal? level) =>
            level is { } l && l > 0 ? Math.Abs(last - l) / l * 100m : 999m;

        // A non-positive last price stops every support/resistance rule.
        if (last <= 0) return;

        if (val is { } valLevel && DistPct(valLevel) <= Th.IconNearLevelPct)
            OfferProfile(offers, "SP2", "nearVal", "Near VAL — support bounce zone.");
        if (vah is { } vahLevel && DistPct(vahLevel) <= Th.IconNearLevelPct)
            OfferProfile(offers, "MP1", "nearVah", "Near VAH — resistance warning.");

        if (vah is { } flipVah && last > flipVah && DistPct(flipVah) < 0.4m)
        {
            // Deeper green for higher relative volume: 1.8 gives #00AA00, and 1.3 or less gives
            // #90EE90.
            var col = rel > 2.0m ? "#006400"
                    : rel > 1.6m ? "#00AA00"
                    : rel > 1.3m ? "#77DD77"
                    : "#90EE90";
            OfferProfile(offers, "QP2", "vahFlip", "VAH flip / recovery.", col);
        }

        if (val is { } dv && DistPct(dv) <= Th.IconNearLevelPct
            && rel > Th.IconRejectRelVol && last < dv)
            OfferProfile(offers, "SP1", "rejectVal", "Strong rejection through VAL.");

        if (vah is { } dh && DistPct(dh) <= 0.4m && last < dh)
            OfferProfile(offers, "SP2", "vahHold", "VAH holding as resistance.");

        if (val is { } vs && last < vs && rel > 2.0m)
            OfferProfile(offers, "SP2", "bearUnderVal", "Bearish momentum under VAL.");

        // Chop needs low relative volume, price strictly inside the value area, and price away
        // from POC.
        if (vah is { } vh && val is { } vl && poc is { } ps
            && rel < 0.75m && vl < last && last < vh
            && DistPct(ps) > ChopMinPocDistPct)
            OfferProfile(offers, "SP3", "chop", "Chop inside the value area.");

        // Value-area width under 0.8% of price: last 100 with VAH 100.3 and VAL 99.9 gives 0.004.
        if (vah is { } vw && val is { } vv && last > 0 && (vw - vv) / last < 0.008m && rel < 0.8m)
            OfferProfile(offers, "SP2", "squeeze", "Value-area squeeze / compression.");

        if (val is { } valDef && bars.Count >= 8)
        {
            var touches = 0;
            // Reads bars[^1] through bars[^24] at most, because the loop stops below 25; with 8
            // bars only the latest 7 are checked.
            for (var i = 1; i < Math.Min(25, bars.Count); i++)
            {
                if (valDef > 0 && Math.Abs(bars[^i].Low - valDef) / valDef < 0.0025m)
                    touches++;
            }

            if (touches >= 4 && rel > 1.2m)
                OfferProfile(offers, "MP2", "valDefended", "VAL defended (multiple touches).");
        }

        if (poc is { } pm && DistPct(pm) < 0.25m)
            OfferProfile(offers, "SP3", "pocMagnet", "POC magnet.");

        if (vah is { } vp && val is { } vap && atr is { } av && av > 0)
        {
            var width = vp - vap;
            // A second squeeze offer to SP2 under the same key; only one shows, and the other is
            // not listed as a loser.
            if (width > 0 && width / last < 0.008m && width / av < 1.25m)
                OfferProfile(offers, "SP2", "squeeze", "VP squeeze (width vs ATR).");
        }
    }

    // AM absorption, MP1 failed retail, AM/SP1 retail trap.
    private static void PutTrapAndAbsorption(
        Offers offers,
        bool failedRetail,
        bool wash,
        string vsLabel,
        string? vsFill)
    {
        if (vsLabel == "AV")
            offers.Add("AM", "absorption",
                Icon("AM", "AV", vsFill ?? "#195905", "Absorption on the latest slice bar."),
                "Absorption");

        if (failedRetail)
            offers.Add("MP1", "failedRetail",
                Icon("MP1", "FR", "#FF0000", "Failed retail near VWAP."),
                "Failed retail");
        if (failedRetail && wash)
        {
            // The trap competes in AM with absorption and in SP1 with the bag and rejectVal
            // offers.
            offers.Add("AM", "trap", Icon("AM", "🎣", "#FF0000", "Retail trap — wash plus failed retail."), "Retail trap");
            offers.Add("SP1", "trap", Icon("SP1", "🪝", "#8B0000", "Retail trap hook."), "Retail trap hook");
        }
    }

    private static void OfferProfile(
        Offers offers,
        string slot,
        string key,
        string meaning,
        string? dynamicColor = null) =>
        offers.Add(slot, key, Profile(slot, key, meaning, dynamicColor), meaning.Split(" — ")[0].TrimEnd('.'));

    private static HeaderIcon Profile(string slot, string key, string meaning, string? dynamicColor = null)
    {
        // Glyph and color come from whichever style is current when the offer is made; the dynamic
        // color goes to ColorFor.
        var style = ProfileIconStyle.Current;
        var glyph = style.GlyphFor(key);
        return new HeaderIcon
        {
            Key = key,
            Glyph = glyph,
            Color = style.ColorFor(key, dynamicColor),
            Tip = IconTips.NamedSlot(slot, glyph, meaning, ChipCadence.Live),
        };
    }

    /// <summary>
    /// Unlike Profile, sets no Key, and the glyph and color are fixed by the caller.
    /// </summary>
    private static HeaderIcon Icon(string slot, string glyph, string color, string meaning) =>
        new()
        {
            Glyph = glyph,
            Color = color,
            Tip = IconTips.NamedSlot(slot, glyph, meaning, ChipCadence.Live),
        };
}
