/*
 * Holds one process-wide style for discussion message tags: a fill and text hex colour per tag
 * key, plus a size index that selects a text scale. Apply takes one encoded string and sets both
 * parts from it. FillFor, TextFor and Scale then read that shared state. Encode writes colours and
 * size back into the same format: semicolon-separated key=fill|text rules and an optional size=N
 * rule. PriceHighlights checks and normalises every colour on the way in and on the way out.
 */
namespace JalteTo.Core.Display;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Discussion appearance: each message tag's own fill and text
/// colour, plus one size for all tags. A tag with no entry keeps the standard
/// themed look.
/// </summary>
public static class DiscussionTags
{
    /// <summary>
    /// These keys are used in All, so lookups through the constants match the keys that Decode
    /// accepts.
    /// </summary>
    public const string Stocks = "ticker";
    public const string Notices = "notice";
    public const string Usernames = "user";
    public const string MyUsername = "me";

    /// <summary>Every customisable tag, in display order.</summary>
    public static readonly DiscussionTag[] All = new[]
    {
        new DiscussionTag(Stocks, "Stocks ($AAPL …)", "Every ticker message tag."),
        new DiscussionTag("general", "#General", "General room."),
        new DiscussionTag("help", "#Help", "Help room."),
        new DiscussionTag("setups", "#Setups", "Setups room."),
        new DiscussionTag("crypto", "#Crypto", "Crypto room."),
        new DiscussionTag("swings", "#Swings", "Swings room."),
        new DiscussionTag("color", "#Color Scheme", "Color scheme room."),
        new DiscussionTag("mark", "#Markup", "Shared chart markups."),
        new DiscussionTag("strategy", "#Strategy", "Unlocks at Contributor."),
        new DiscussionTag("trades", "#Trade Room", "Unlocks at Trader."),
        new DiscussionTag("prolab", "#Pro Lab", "Unlocks at Pro."),
        new DiscussionTag(Usernames, "@Usernames", "Other members' names on each message."),
        new DiscussionTag(MyUsername, "@You", "Your own name on your messages."),
        new DiscussionTag(Notices, "★ Notices", "Tier unlocks and announcements."),
    };

    /// <summary>Display sizes, index 0 = smallest.</summary>
    public static readonly string[] SizeNames = { "Small", "Normal", "Large", "Larger" };

    /// <summary>
    /// Text scale factors, matched to SizeNames by index; Normal (index 1) maps to 1.00.
    /// </summary>
    private static readonly double[] Scales = { 0.90, 1.00, 1.15, 1.30 };

    /// <summary>
    /// Case-insensitive fallback map, so setting Current to null leaves readers with an empty map
    /// rather than null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Hex, string Text)> Empty =
        new Dictionary<string, (string Hex, string Text)>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile, so a map assigned through Current on one thread is seen by readers on other
    /// threads.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, (string Hex, string Text)> _current = Empty;
    public static IReadOnlyDictionary<string, (string Hex, string Text)> Current
    {
        get => _current;
        set => _current = value ?? Empty;
    }

    /// <summary>
    /// Not clamped here; Scale clamps on read, so Size 7 gives 1.30 and -2 gives 0.90.
    /// </summary>
    public static int Size { get; set; } = 1;

    public static double Scale => Scales[System.Math.Clamp(Size, 0, Scales.Length - 1)];

    /// <summary>Reads the size out of an encoded list (defaults to 1).</summary>
    public static int DecodeSize(string encoded)
    {
        // Null is treated as empty. The first size rule with an integer wins, e.g.
        // "help=...;size=3" gives 3, "size=9" clamps to 3, and "size=x" is skipped.
        foreach (string rule in (encoded ?? "").Split(';', System.StringSplitOptions.RemoveEmptyEntries |
                                                            System.StringSplitOptions.TrimEntries))
        {
            if (rule.StartsWith("size=", System.StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(rule.Substring(5), out int v))
                return System.Math.Clamp(v, 0, Scales.Length - 1);
        }
        // With no usable size rule, the result is Normal.
        return 1;
    }

    /// <summary>Encodes tag colours plus the size in one string.</summary>
    public static string Encode(IReadOnlyDictionary<string, (string Hex, string Text)> colors, int size)
    {
        // Size 1 is the default and is left out of the output. With no colour rules and size 2 the
        // result is "size=2"; with size 1 it is "".
        int clamped = System.Math.Clamp(size, 0, Scales.Length - 1);
        string rules = Encode(colors);
        return clamped == 1 ? rules : (rules.Length == 0 ? "" : rules + ";") + "size=" + clamped;
    }

    public static void Apply(string encoded)
    {
        // Decode drops the size rule because "size" is not a key in All, so the same string can
        // feed both calls.
        Current = Decode(encoded);
        Size = DecodeSize(encoded);
    }

    /// <summary>Fill colour for a tag, or null when the tag uses the standard look.</summary>
    public static string FillFor(string key) =>
        Current.TryGetValue(key, out var c) && PriceHighlights.IsHex(c.Hex) ? PriceHighlights.Normalize(c.Hex) : null;

    /// <summary>Text colour for a tag, or null when the tag uses the standard look.</summary>
    public static string TextFor(string key) =>
        Current.TryGetValue(key, out var c) && PriceHighlights.IsHex(c.Text) ? PriceHighlights.Normalize(c.Text) : null;

    /// <summary>
    /// Walks All rather than colors, so the rules come out in display order and unknown keys are
    /// dropped. A tag whose fill and text are both invalid is omitted. A valid fill with an invalid
    /// text gives "help=&lt;fill&gt;|".
    /// </summary>
    public static string Encode(IReadOnlyDictionary<string, (string Hex, string Text)> colors)
    {
        var rules = new List<string>();
        foreach (var tag in All)
        {
            if (!colors.TryGetValue(tag.Key, out var c)) continue;
            string hex = PriceHighlights.IsHex(c.Hex) ? PriceHighlights.Normalize(c.Hex) : "";
            string text = PriceHighlights.IsHex(c.Text) ? PriceHighlights.Normalize(c.Text) : "";
            if (hex.Length > 0 || text.Length > 0)
                rules.Add(tag.Key + "=" + hex + "|" + text);
        }
        return string.Join(";", rules);
    }

    public static Dictionary<string, (string Hex, string Text)> Decode(string encoded)
    {
        var result = new Dictionary<string, (string Hex, string Text)>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(encoded)) return result;

        foreach (string rule in encoded.Split(';', System.StringSplitOptions.RemoveEmptyEntries |
                                                    System.StringSplitOptions.TrimEntries))
        {
            int eq = rule.IndexOf('=');
            // Skips rules with no '=' and rules whose key is empty (eq of 0).
            if (eq <= 0) continue;
            string key = rule.Substring(0, eq).Trim();
            // Keys not listed in All are ignored, compared without case.
            if (All.All(t => !string.Equals(t.Key, key, System.StringComparison.OrdinalIgnoreCase))) continue;

            // A missing or invalid half becomes "", and the entry is still stored. A later rule
            // for the same key overwrites an earlier one.
            string[] parts = rule.Substring(eq + 1).Split('|');
            result[key] = (parts.Length > 0 && PriceHighlights.IsHex(parts[0]) ? PriceHighlights.Normalize(parts[0]) : "",
                           parts.Length > 1 && PriceHighlights.IsHex(parts[1]) ? PriceHighlights.Normalize(parts[1]) : "");
        }
        return result;
    }
}

/// <summary>A message tag the user can restyle.</summary>
public sealed record DiscussionTag(string Key, string Label, string Sample);
