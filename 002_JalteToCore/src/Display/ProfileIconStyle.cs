using System.Globalization;

namespace JalteTo.Core.Display;

/// <summary>
/// User-overridable context-profile icons — the card trace icons plus the
/// right-of-ticker icons. Each entry is optional: an unset icon falls back to the
/// built-in default, so the file stays small and the defaults keep evolving.
///
/// A bias (bull/bear/warn/neutral) suggests a set of accessible default hues, but the
/// user can override both the glyph and the colour. Contrast is computed against the
/// card surface (#161C24) unless another background is given.
/// </summary>
public sealed class ProfileIconStyle
{
    /// <summary>
    /// The map compares keys without case, so "NearVal" and "nearval" name one entry; Load rebuilds
    /// it the same way after deserialising.
    /// </summary>
    public Dictionary<string, ProfileIconChoice> Icons { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The style in use, shared by display consumers.</summary>
    public static ProfileIconStyle Current
    {
        get => _current;
        // Assigning null installs an empty style, so readers of Current never see null.
        set => _current = value ?? new ProfileIconStyle();
    }

    public static readonly IReadOnlyList<ProfileIconDef> Defs = new[]
    {
        // — card trace icons ——————————————————————————————————————————
        new ProfileIconDef("nearVal", "Near VAL (support)", "🛠", "#00CC00",
            IconBias.Bull, "Price is on the value-area low; support bounce zone.", "Icons on the card"),
        new ProfileIconDef("nearVah", "Near VAH (resistance)", "⚠", "#FF2222",
            IconBias.Bear, "Price is on the value-area high; resistance warning.", "Icons on the card"),
        new ProfileIconDef("rejectVal", "Rejection through VAL", "⚡", "#FF0000",
            IconBias.Bear, "Heavy volume pushed price through VAL.", "Icons on the card"),
        new ProfileIconDef("bagholder", "Bagholder", "👜", "#8B0000",
            IconBias.Bear, "Failed retail stuck under VWAP.", "Icons on the card"),
        new ProfileIconDef("accumBag", "Accumulation bag", "👜", "#228B22",
            IconBias.Bull, "Bullish absorption on the latest slice.", "Icons on the card"),
        new ProfileIconDef("secureBag", "Secure bag", "💼", "#00AA55",
            IconBias.Bull, "BB bull break above the price target.", "Icons on the card"),
        new ProfileIconDef("vahFlip", "VAH flip / recovery", "🔄", "",
            IconBias.Bull, "Price reclaimed VAH. Blank color = shade by volume.", "Icons on the card"),
        new ProfileIconDef("vahHold", "VAH holding", "🧱", "#FF8800",
            IconBias.Warn, "Price stalling just under VAH.", "Icons on the card"),
        new ProfileIconDef("bearUnderVal", "Bearish under VAL", "📉", "#8B0000",
            IconBias.Bear, "Below VAL with strong volume.", "Icons on the card"),
        new ProfileIconDef("valDefended", "VAL defended", "🔒", "#008800",
            IconBias.Bull, "VAL held after several touches.", "Icons on the card"),
        new ProfileIconDef("pocMagnet", "POC magnet", "🧲", "#AA66FF",
            IconBias.Neutral, "Price pulled toward the point of control.", "Icons on the card"),
        new ProfileIconDef("chop", "Chop in value area", "🌊", "#AA66FF",
            IconBias.Neutral, "Low volume inside the value area.", "Icons on the card"),
        new ProfileIconDef("squeeze", "Value-area squeeze", "→←", "#AA66FF",
            IconBias.Neutral, "Narrow value area; compression before a move.", "Icons on the card"),

        // — right-of-ticker icons ——————————————————————————————————————
        new ProfileIconDef("rtBreakout", "VAH breakout", "🚀", "#00FF44",
            IconBias.Bull, "Last above VAH on strong volume (rel vol > 2).", "Right of ticker"),
        new ProfileIconDef("rtStretch", "Overextended from VAL", "📈", "#FF4444",
            IconBias.Warn, "Last stretched more than 2.5 ATR above VAL.", "Right of ticker"),
        new ProfileIconDef("rtBreakdown", "VAL breakdown", "🚫", "#FF0000",
            IconBias.Bear, "Last below VAL on strong volume (rel vol > 1.5).", "Right of ticker"),
        new ProfileIconDef("rtFailedBreak", "Failed VAH breakout", "⛔", "#FF3333",
            IconBias.Bear, "A recent high tagged VAH and price is back below.", "Right of ticker"),
    };

    public static readonly IReadOnlyList<string> Groups = new[] { "Icons on the card", "Right of ticker" };

    /// <summary>Glyphs available to the icon editor's pickers.</summary>
    public static readonly IReadOnlyList<string> Catalog = new[]
    {
        "●", "■", "★", "▲", "▼", "◆", "➤", "⚑", "→←",
        "↑", "↓", "📈", "📉", "📊", "💰", "💵", "💸", "🪙", "🏦", "💼", "👜",
        "🛠", "🧱", "🔄", "🧲", "🌊", "🔒", "🔓", "⚡", "⚠", "🚨", "⛔",
        "✅", "❌", "❗", "❓", "💡", "🔔", "🛎", "🔑", "🔥", "⭐", "🎯", "📌",
        "💎", "🚀", "💥", "🧨", "💣", "🌋", "🌪", "🚫", "🌙", "☀", "🌟", "✨",
        "🍀", "🌱", "🧊", "❄", "🛡", "⚔", "🏹", "⚙", "🔋", "🪫", "🧭",
        "⏱", "⏰", "⌛", "🔍", "🏁", "🚩", "🐂", "🐻", "🦅", "🐺", "🦈", "🎣", "🪝",
        "◀", "▶", "◇", "○", "□", "△", "▽", "✚", "✖", "✔", "↗", "↘", "⇅", "⇆", "↩", "↪", "⤴", "⤵",
        "🔺", "🔻", "🟢", "🟡", "🔴", "🟣", "🔵", "🟠", "🟩", "🟥", "🟨", "🟦",
        "💲", "🏧", "🧾", "📃", "🗂", "📅", "🗓", "⏳", "⏲", "🕒", "📣", "📢",
        "📡", "🛰", "🔭", "🔬", "🧪", "🧬", "🧮", "🖥", "🤝", "👀", "👁", "👍", "👎",
        "✋", "💪", "🧠", "🎲", "🃏", "🏆", "🥇", "🎖", "👑", "🪜", "🧗", "⛰", "🏔",
        "🌈", "🌀", "🦁", "🐉", "🐍", "🦊", "🐢", "🐇", "🦉", "🐝", "🦄", "🐳",
    };

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Volatile so a style swapped in by one thread is seen whole by readers on another; readers
    /// should take Current once and use that instance.
    /// </summary>
    private static volatile ProfileIconStyle _current = new();

    // ── lookup ──────────────────────────────────────────────────────────────

    public static ProfileIconDef? Def(string key)
        => Defs.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The glyph to draw: the user's choice when set, else the default.</summary>
    public string GlyphFor(string key)
    {
        // A blank or whitespace glyph counts as unset and falls through to the default.
        var glyph = Icons.TryGetValue(key, out var c) && !string.IsNullOrWhiteSpace(c.Glyph)
            ? c.Glyph : Def(key)?.Glyph;
        // Keys with no definition and no override draw a plain dot.
        return glyph ?? "●";
    }

    /// <summary>
    /// The draw colour (<c>#RRGGBB</c>). A dynamic default supplied by the caller is used
    /// before the built-in one; a user override always wins.
    /// </summary>
    public string ColorFor(string key, string? dynamicDefault = null)
    {
        // An override colour that is not valid hex is ignored rather than drawn.
        if (Icons.TryGetValue(key, out var c) && IsHex(c.Color)) return c.Color!;
        // A blank built-in colour (vahFlip) is returned as blank, not replaced by violet, since
        // only null falls through.
        return dynamicDefault ?? Def(key)?.Color ?? "#AA66FF";
    }

    /// <summary>True when the user has overridden any part of the icon.</summary>
    public bool IsCustom(string key) => Icons.TryGetValue(key, out var c)
        && (!string.IsNullOrWhiteSpace(c.Glyph) || IsHex(c.Color));

    /// <summary>
    /// Counts only keys that have a definition, so stray entries in the map are not counted.
    /// </summary>
    public int CustomCount => Defs.Count(d => IsCustom(d.Key));

    /// <summary>
    /// Copies each choice, so editing the clone leaves the original's choices untouched.
    /// </summary>
    public ProfileIconStyle Clone() => new()
    {
        Icons = Icons.ToDictionary(p => p.Key,
            p => new ProfileIconChoice { Glyph = p.Value.Glyph, Color = p.Value.Color },
            StringComparer.OrdinalIgnoreCase),
    };

    // ── setting encoding: "<glyph>|<#RRGGBB>" — an empty side means "default" ────

    public static string Encode(string? glyph, string? color)
        => string.IsNullOrWhiteSpace(glyph) && !IsHex(color)
            ? "" : $"{glyph}|{(IsHex(color) ? color!.ToUpperInvariant() : "")}";

    /// <summary>
    /// Reverses Encode: "🚀|#00ff44" gives glyph 🚀 and colour #00FF44; text with no bar is all
    /// glyph.
    /// </summary>
    public static ProfileIconChoice? Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The last bar splits, so a glyph that itself holds a bar stays whole.
        var sep = text.LastIndexOf('|');
        var g = (sep >= 0 ? text[..sep] : text).Trim();
        var c = sep >= 0 ? text[(sep + 1)..].Trim() : "";
        var choice = new ProfileIconChoice
        {
            Glyph = g.Length > 0 ? g : null,
            Color = IsHex(c) ? c.ToUpperInvariant() : null,
        };
        // When both sides are empty or invalid, null means "use the default" rather than an empty
        // choice.
        return choice.Glyph is null && choice.Color is null ? null : choice;
    }

    // ── file round-trip ─────────────────────────────────────────────────────

    public static string FilePath(string dataRoot)
        => System.IO.Path.Combine(dataRoot, "profile_icons.json");

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty style, so startup never fails on
    /// this file; other exception types still propagate.
    /// </summary>
    public static ProfileIconStyle Load(string dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot);
            // No file means no overrides yet, not an error.
            if (!System.IO.File.Exists(path)) return new ProfileIconStyle();
            var style = System.Text.Json.JsonSerializer.Deserialize<ProfileIconStyle>(
                System.IO.File.ReadAllText(path), Json) ?? new ProfileIconStyle();
            // Be tolerant of hand-edited files with an odd map or key case.
            // Keys that differ only in case collapse to one entry; the last one in the file wins.
            style.Icons = (style.Icons ?? new Dictionary<string, ProfileIconChoice>())
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
            return style;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException
                                        or UnauthorizedAccessException)
        {
            return new ProfileIconStyle();
        }
    }

    /// <summary>
    /// Write errors propagate to the caller; only Load swallows them.
    /// </summary>
    public void Save(string dataRoot)
    {
        System.IO.Directory.CreateDirectory(dataRoot);
        // Only real icons are written — an empty choice is just noise in the file.
        var trimmed = new ProfileIconStyle
        {
            Icons = Icons.Where(p => Def(p.Key) is not null
                                     && (!string.IsNullOrWhiteSpace(p.Value.Glyph) || IsHex(p.Value.Color)))
                         .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
        };
        // Keys with no definition and choices with neither glyph nor valid colour are dropped
        // before writing.
        System.IO.File.WriteAllText(FilePath(dataRoot), System.Text.Json.JsonSerializer.Serialize(trimmed, Json));
    }

    // ── default-colour suggestion ───────────────────────────────────────────

    /// <summary>The colour direction an icon tends to sit on.</summary>
    public static string BiasName(IconBias bias) => bias switch
    {
        IconBias.Bull => "bullish green",
        IconBias.Bear => "bearish red",
        IconBias.Warn => "caution amber",
        _ => "neutral violet",
    };

    /// <summary>
    /// Each bias has five shades from light to deep; Suggest picks from these only.
    /// </summary>
    private static readonly IReadOnlyDictionary<IconBias, string[]> Palettes =
        new Dictionary<IconBias, string[]>
        {
            // Light to deep shades of each colour family.
            [IconBias.Bull] = new[] { "#3DDC84", "#22C55E", "#16A34A", "#15803D", "#0B6B32" },
            [IconBias.Bear] = new[] { "#FF7A7A", "#EF4444", "#DC2626", "#B91C1C", "#8B0000" },
            [IconBias.Warn] = new[] { "#FFC24D", "#FF9F1C", "#F08A00", "#C26A00", "#8A4B00" },
            [IconBias.Neutral] = new[] { "#C9A2FF", "#AA66FF", "#9333EA", "#7E22CE", "#5B1A99" },
        };

    /// <summary>
    /// Accessible defaults for a bias: the palette entry with the highest contrast
    /// against the background (the card surface when none is given). Deterministic, so
    /// defaults stay stable across runs.
    /// </summary>
    public static (string Hex, double Ratio) Suggest(IconBias bias, string? backgroundHex)
    {
        // Null falls back to the card surface; an unparsable background makes every ratio 1.0, so
        // the first palette entry wins.
        var back = backgroundHex ?? "#161C24";
        // OrderByDescending is stable, so a tie keeps palette order and the result stays
        // deterministic.
        return Palettes[bias].Select(h => (h, ratio: Contrast(h, back)))
                           .OrderByDescending(p => p.ratio).First();
    }

    /// <summary>WCAG contrast ratio between two #RRGGBB colours.</summary>
    public static double Contrast(string a, string b)
    {
        // An unparsable colour reports 1.0, the lowest possible ratio.
        if (!TryRgb(a, out var ca) || !TryRgb(b, out var cb)) return 1.0;
        var la = Luminance(ca);
        var lb = Luminance(cb);
        // Ratio runs from 1 (same colour) to 21 (black on white); 0.05 keeps the division from
        // reaching zero.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Plain verdict on a contrast ratio, for the editor's preview line.</summary>
    public static string Readability(double ratio) => ratio switch
    {
        >= 7.0 => "excellent",
        >= 4.5 => "good",
        >= 3.0 => "fair",
        _ => "hard to see",
    };

    /// <summary>
    /// Accepts "#RRGGBB", "RRGGBB" or "#AARRGGBB"; three-digit shorthand is rejected.
    /// </summary>
    public static bool IsHex(string? text) => TryRgb(text, out _);

    private static double Luminance((int R, int G, int B) c)
    {
        static double Lin(int v)
        {
            var x = v / 255.0;
            // sRGB channel linearisation: 255 gives 1.0, 0 gives 0.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    private static bool TryRgb(string? text, out (int R, int G, int B) rgb)
    {
        rgb = default;
        // Several leading # marks are all trimmed.
        var h = (text ?? "").Trim().TrimStart('#');
        // Eight digits are read as AARRGGBB and the alpha pair is dropped.
        if (h.Length == 8) h = h[2..];
        return h.Length == 6
            && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            && ((rgb = ((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF)) is var _ || false);
    }
}
