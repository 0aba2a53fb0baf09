using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Renames the default presenters Max/Riley to an avatar's persona names: whole words only,
/// one regex per name, one pass.
/// </summary>
public static class PresenterNames
{
    /// <summary>Default presenter persona name for an engine speaker.</summary>
    public static string Default(Speaker s) => s == Speaker.Max ? "Max" : "Riley";
    /// <summary>
    /// The pack is trimmed and null-tolerant, but the voice is not trimmed, and a null voice
    /// throws. The case-insensitive pair gives "Pack|Af" and " pack " the same key.
    /// </summary>
    public static string Key(string pack, string voice) =>
        (pack ?? "").Trim().ToLowerInvariant() + "|" + voice.ToLowerInvariant();

    // Speaker-rename regexes, held in static readonly fields so every Replace reuses one instance.
    private static readonly Regex RileyWord  = new(@"\bRiley\b", RegexOptions.CultureInvariant);
    // Don't rename "Max" as a word when it means a quantity rather than the voice —
    // "Max pain" (an options term) and "Max volume" read as numbers, not as Max.
    // Replacing "Max" wherever it stands alone, but not when followed by one of
    // the quantities a trader says.
    private static readonly Regex MaxWord    = new(
        @"\bMax\b(?!-)(?!\s+(?:pain|volume|out|level|price|high|low|move|gain|loss|size|drawdown)\b)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Replace the engine's "Max"/"Riley" presenter words with the supplied names, whole-word,
    /// single pass. No-op when both names are the defaults.
    /// The replacement itself goes through a temporary placeholder first so swapping the two
    /// names can't cascade.
    /// </summary>
    public static string Rename(string? text, string? max, string? riley)
    {
        // Null input comes back as null despite the non-nullable return type.
        if (string.IsNullOrEmpty(text)) return text!;
        max = string.IsNullOrWhiteSpace(max) ? "Max" : max.Trim();
        riley = string.IsNullOrWhiteSpace(riley) ? "Riley" : riley.Trim();
        if (max == "Max" && riley == "Riley") return text;
        string working = text;
        // The names go to control-character placeholders first, so a Riley renamed to "Max" is not
        // renamed again by the Max pass.
        if (riley != "Riley") working = RileyWord.Replace(working, "\u0001");
        // The lookaheads keep "Max-" compounds and trader quantities like "Max pain" unchanged.
        // The lookahead is case-sensitive, so "Max Pain" is still renamed.
        if (max != "Max") working = MaxWord.Replace(working, "\u0002");
        return working.Replace("\u0001", riley).Replace("\u0002", max);
    }

    /// <summary>Two-letter tile initials for an avatar name ("Sasha Ramos" → "SR"); the
    /// default personas keep "MX"/"RL".</summary>
    public static string Initials(string? name, Speaker s)
    {
        // The default check is case-sensitive and compares against this speaker's default only, so
        // "max" for Max gets "MA".
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == Default(s))
            return s == Speaker.Max ? "MX" : "RL";
        string[] parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With "Sasha Ramos" the first letters give "SR". A single name takes its first two
        // characters, and a one-letter name stays one letter.
        string init = parts.Length > 1 ? $"{parts[0][0]}{parts[1][0]}" : (parts[0].Length > 1 ? parts[0][..2] : parts[0]);
        return init.ToUpperInvariant();
    }
}
