/*
 * Holds a fixed table of indicator descriptions and turns it into text for viewers. The table is
 * built once at type initialization and indexed by id ignoring case; For does the lookup, and
 * Plain and Explain both start from the entries it returns. Plain joins the short names of several
 * indicators into one phrase, while Explain builds a spoken explanation of a single entry whose
 * shape depends on the audience level and on draws from the caller's Random. Mid is the shared
 * helper that lowers a term's first letter so it reads mid-sentence in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Plain-language answers to "what is this?". You and I both read the picture
/// instantly; a viewer watching for the first time has never seen any of it.
///
/// This is the single source of truth for how each indicator is described, so
/// the scrolling glossary, the caption on a live trigger, and anything explained
/// by voice all say the same thing the same way.
/// </summary>
public static class IndicatorGlossary
{
    /// <summary>
    /// Twenty entries, passed positionally as Id, Term, Short and Needs, then by name for the rest.
    /// Some entries share a Diagram value, and some use the same text for Short and Needs. Only
    /// three carry an Analogy, so Explain can add one only for those. The list order is the order
    /// anything iterating All will see, but lookups do not depend on it.
    /// </summary>
    public static readonly IReadOnlyList<GlossaryEntry> All =
    [
        new GlossaryEntry(
            "rs_overbought", "RSI overbought", "RSI stretched high", "RSI to get stretched, above 65",
            Beginner:   "RSI scores recent momentum from 0 to 100. Above 65 means the stock has run up hard and fast lately.",
            Pro:        "RSI at 65 or more: upside momentum is stretched.",
            Matters:    "Stretched moves often pause or pull back, so it's a caution flag for chasing.",
            Diagram:    "rsi",
            Analogy:    "Think of a sprinter at the end of a fast lap: still moving, but due for a breather."),
        new GlossaryEntry(
            "rs_oversold", "RSI oversold", "RSI washed out", "RSI to drop under 35",
            Beginner:   "RSI scores recent momentum from 0 to 100. Under 35 means the stock has been sold hard lately.",
            Pro:        "RSI at 35 or less: downside momentum is stretched.",
            Matters:    "Washed-out moves can snap back, though oversold can stay oversold for a while.",
            Diagram:    "rsi"),
        new GlossaryEntry(
            "rs_rising", "RSI turning up", "RSI turning up from a low reading", "RSI to turn up from under 45",
            Beginner:   "RSI is the 0 to 100 momentum score. Turning up from under 45 means the selling pressure is easing.",
            Pro:        "RSI hooking higher from below 45.",
            Matters:    "It's often one of the first signs momentum is shifting back toward buyers.",
            Diagram:    "rsi"),

        new GlossaryEntry(
            "m_below", "Below price target", "trading below its price target", "price to sit below its price target",
            Beginner:   "The price target here is JalteTo's model target for the stock. Trading below it means there's room up to that number.",
            Pro:        "Last price under the M7 model target.",
            Matters:    "It's backdrop, not timing: it says where the model thinks fair value is, not when price gets there.",
            Diagram:    "target"),
        new GlossaryEntry(
            "m_above", "Above price target", "trading above its price target", "price to be above its price target",
            Beginner:   "The price target here is JalteTo's model target. Trading above it means the stock is already past that number.",
            Pro:        "Last price over the M7 model target.",
            Matters:    "Past the target, upside has less backing from the model, so moves can stall.",
            Diagram:    "target"),

        new GlossaryEntry(
            "vs_calm", "Quiet volume", "quiet volume", "volume to calm down",
            Beginner:   "Volume is how many shares are trading. Quiet means fewer than usual for this time of day.",
            Pro:        "Relative volume below normal for the time of day.",
            Matters:    "Quiet tape can mean a pause before the next move, and moves on light volume are easier to reverse.",
            Diagram:    "volume"),
        new GlossaryEntry(
            "vs_spike", "Volume spike", "a volume spike", "a pickup in volume",
            Beginner:   "A volume spike means far more shares are trading than usual for this time of day.",
            Pro:        "Relative volume well above normal for the time of day.",
            Matters:    "Big volume shows real interest: a move on heavy volume carries more weight than one on light volume.",
            Diagram:    "volume"),

        new GlossaryEntry(
            "vah_warn", "Value area high warning", "price near the top of the value area", "price to reach the top of the value area",
            Beginner:   "The value area is the price range where most of the recent trading happened, about 70 percent of the volume. This is price right at the top of it.",
            Pro:        "Price near the value area high.",
            Matters:    "The top of value often acts like a ceiling: sellers have been active there before.",
            Diagram:    "value",
            Analogy:    "Like the edge of a busy market square: past it, there are fewer buyers and sellers."),
        new GlossaryEntry(
            "val_bounce", "Value area low bounce", "price at the bottom of the value area", "price to reach the bottom of the value area",
            Beginner:   "The value area is the range where most recent trading happened. This is price sitting at the bottom of it.",
            Pro:        "Price near the value area low.",
            Matters:    "The bottom of value often acts like a floor: buyers have stepped in there before.",
            Diagram:    "value"),
        new GlossaryEntry(
            "val_defended", "Value area low defended", "the value area low holding after repeated tests", "the value area low to hold a few more tests",
            Beginner:   "Price has tested the bottom of the value area four or more times, on above-normal volume, and it keeps holding.",
            Pro:        "Multiple VAL tests with relative volume over 1.2, still holding.",
            Matters:    "A floor that holds again and again shows buyers defending it. If it finally breaks, that matters too.",
            Diagram:    "value"),

        new GlossaryEntry(
            "vl_near", "Near the value low", "price near the value-area low line", "price to come down near the value low",
            Beginner:   "Price is close to the low end of the value area, the range where most of the trading happened.",
            Pro:        "Price near the value low.",
            Matters:    "Near the low end, there's less room under it before the floor, which helps define risk.",
            Diagram:    "value"),
        new GlossaryEntry(
            "va_above", "Above the value area", "price above the value area", "price to push above the value area",
            Beginner:   "Price has moved above the value area, the range where most of the recent trading happened.",
            Pro:        "Price trading above value.",
            Matters:    "Out of value, the market is testing whether buyers will keep paying up or it falls back into the range.",
            Diagram:    "value"),

        new GlossaryEntry(
            "wc_above", "Above the point of control", "price above the busiest price", "price to get above the busiest price",
            Beginner:   "The point of control is the single price where the most shares traded. Price is above it now.",
            Pro:        "Price above the POC.",
            Matters:    "Above the busiest price, buyers have the upper hand for now. It often acts as support on a pullback.",
            Diagram:    "value",
            Analogy:    "The point of control is like the most popular table in the room: price keeps coming back to it."),
        new GlossaryEntry(
            "wc_below", "Below the point of control", "price below the busiest price", "price to slip below the busiest price",
            Beginner:   "The point of control is the single price where the most shares traded. Price is below it now.",
            Pro:        "Price below the POC.",
            Matters:    "Below the busiest price, sellers have the upper hand for now. It often acts as resistance on a bounce.",
            Diagram:    "value"),

        new GlossaryEntry(
            "en_bull", "Bullish engulfing", "a bullish engulfing candle", "a bullish engulfing candle",
            Beginner:   "A bullish engulfing candle is a green candle whose body completely covers the red candle before it.",
            Pro:        "Bullish engulfing bar.",
            Matters:    "It shows buyers overpowered the sellers from the bar before. Follow-through on the next bars is what confirms it.",
            Diagram:    "engulf"),
        new GlossaryEntry(
            "p1", "Pattern one complete", "the first stage of the engulfing pattern", "the first stage of the engulfing pattern",
            Beginner:   "The first stage of the engulfing pattern is done: the engulfing candle printed and it's waiting for follow-through.",
            Pro:        "Engulf pattern, phase one complete.",
            Matters:    "Stage one sets it up. The next bars decide whether it turns into a move.",
            Diagram:    "engulf"),

        new GlossaryEntry(
            "sm_above_both", "Above both moving averages", "price above its 20-day and 200-day averages", "price to get above both moving averages",
            Beginner:   "Moving averages smooth out price. Above both the 20-day and the 200-day average means the short and long trends both point up.",
            Pro:        "Price over the 20-day and 200-day SMAs.",
            Matters:    "When both trends agree, pullbacks tend to get bought more often.",
            Diagram:    "ma"),
        new GlossaryEntry(
            "sm_below_both", "Below both moving averages", "price below its 20-day and 200-day averages", "price to drop below both moving averages",
            Beginner:   "Below both the 20-day and the 200-day average means the short and long trends both point down.",
            Pro:        "Price under the 20-day and 200-day SMAs.",
            Matters:    "When both trends point down, bounces tend to get sold more often.",
            Diagram:    "ma"),

        new GlossaryEntry(
            "above_vwap", "Above VWAP", "price above VWAP", "price back above VWAP",
            Beginner:   "VWAP is the day's average price, weighted by volume. Above it, the average buyer today is in profit.",
            Pro:        "Price over VWAP.",
            Matters:    "A lot of desks treat VWAP as fair value for the day: above it, buyers have the edge so far.",
            Diagram:    "vwap"),
        new GlossaryEntry(
            "below_vwap", "Below VWAP", "price below VWAP", "price to slip under VWAP",
            Beginner:   "VWAP is the day's average price, weighted by volume. Below it, the average buyer today is underwater.",
            Pro:        "Price under VWAP.",
            Matters:    "Below VWAP, sellers have had the edge today, and rallies often stall at it.",
            Diagram:    "vwap"),
    ];

    /// <summary>
    /// Must stay below All, because static field initializers run in textual order and All would
    /// still be null here otherwise. ToDictionary throws on a repeated id, and with
    /// OrdinalIgnoreCase "p1" and "P1" count as repeats. Such a throw surfaces as a
    /// TypeInitializationException the first time the class is used.
    /// </summary>
    static readonly Dictionary<string, GlossaryEntry> ById = All.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The null check is needed because Dictionary.TryGetValue throws on a null key; null and
    /// unknown ids both come back as null instead.
    /// </summary>
    public static GlossaryEntry? For(string? id)
        => id is not null && ById.TryGetValue(id, out var e) ? e : null;

    /// <summary>
    /// Short names for a set of indicators, in the plain wording a newcomer can
    /// follow, or the term in its mid-sentence form when <paramref name="pro"/> is set.
    /// Unknown ids are skipped and repeats are dropped.
    /// </summary>
    public static string? Plain(IEnumerable<string> ids, int max = 3, bool pro = false)
    {
        // Unknown ids become null in For and are filtered out before the text is taken. Distinct
        // compares the resulting strings, so it also merges different ids that share the same
        // wording. Take comes after Distinct, so max counts distinct phrases, and a max of zero or
        // less yields nothing. Example: ids "vs_spike", "VS_SPIKE", "xyz" and "rs_oversold" give
        // "a volume spike" and "RSI washed out".
        var terms = (ids ?? Array.Empty<string>()).Select(For).Where(e => e is not null)
            .Select(e => pro ? Mid(e!.Term) : e!.Short!).Distinct().Take(max).ToList();

        // Joins with commas and puts "and" before the last item, with no comma before it; no terms
        // gives null rather than an empty string. Example: "vs_calm", "above_vwap" and "m_below"
        // give "quiet volume, price above VWAP and trading below its price target". With pro set,
        // the same ids give "quiet volume, above VWAP and below price target".
        return terms.Count switch
        {
            0 => null,
            1 => terms[0],
            _ => string.Join(", ", terms.Take(terms.Count - 1)) + " and " + terms[^1],
        };
    }

    /// <summary>
    /// "Quiet volume" becomes "quiet volume", so it fits inside a sentence.
    /// Acronyms such as "RSI overbought" are left as they are.
    /// </summary>
    public static string Mid(string term)
        => term.Length > 1 && char.IsUpper(term[0]) && char.IsLower(term[1])
            ? char.ToLowerInvariant(term[0]) + term[1..]
            : term;

    /// <summary>
    /// One of several phrasings, so repeating a lesson doesn't sound like repeating
    /// yourself.
    /// </summary>
    public static string Explain(GlossaryEntry e, Random rng, AudienceLevel level = AudienceLevel.Mixed)
    {
        // The term is lowered first so it can sit inside the opener sentences. A term that starts
        // with an acronym, such as "RSI overbought", comes back unchanged because its second
        // letter is upper-case.
        var h = Mid(e.Term);
        // The Pro path uses no randomness and re-capitalises the lowered term to head the line.
        // For example, "Quiet volume" yields "Quiet volume: Relative volume below normal for the
        // time of day." followed by the Matters sentence. Only an empty Term reaches the fallback,
        // which gives the Pro sentence alone, without Matters.
        if (level == AudienceLevel.Pro) return h.Length > 0
            ? char.ToUpperInvariant(h[0]) + h[1..] + ": " + e.Pro + " " + e.Matters : e.Pro;

        // Each opener ends in a colon or a question mark, so a single space is enough before the
        // Beginner sentence that follows.
        string[] openers =
        [
            "Quick one on " + h + ":",
            "In plain English, " + h + ":",
            "For anyone new, " + h + ":",
            "What does " + h + " mean?",
        ];
        // Every level other than Pro, Beginner and Mixed alike, takes this path. Exactly one value
        // is drawn here to pick among the four openers.
        var text = openers[rng.Next(openers.Length)] + " " + e.Beginner + " " + e.Matters;
        // Beginner always hears the analogy, while other levels hear it about half the time.
        // Because of short-circuiting, the second draw happens only when an analogy exists and the
        // level is not Beginner. With a seeded Random, later picks therefore shift depending on
        // which entry was explained.
        return e.Analogy is not null && (level is AudienceLevel.Beginner || rng.Next(2) == 0)
            ? text + " " + e.Analogy
            : text;
    }
}
