using System.Collections.Frozen;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Display;

/// <summary>
/// One chip's color section in the Customize window. The Customize window lists <em>every</em> distinct
/// color each chip group uses — exactly as it appears on the cards — rather than making the owner decode a
/// chip's internal dot colors.
/// </summary>
public sealed class CardPalette
{
    /// <summary>The pattern chart.</summary>
    public static readonly PaletteGroup Pattern = new("EN", "EN · P1 · P2  Engulf pattern",
        "The three pattern pills left of the live chips.",
        new PaletteEntry[]
        {
            new("bull", "Bullish", "#77DD77"),
            new("bear", "Bearish", "#FF6666"),
            new("weak", "P1 waiting (weak)", "#FFFF00")
        }, "EN", "P1", "P2");

    /// <summary>
    /// Entry keys only need to be unique within a group; the stored key is "group.entry", for
    /// example "SM.above2".
    /// </summary>
    public static readonly PaletteGroup Sma = new("SM", "SM  Moving averages / PRE",
        "Price against SMA 20 / 200, and the PRE↑ / PRE↓ VWAP setups.",
        new PaletteEntry[]
        {
            new("above2", "Above SMA 20 and 200", "#006400"),
            new("above20", "Above SMA 20", "#77DD77"),
            new("below20", "Below SMA 20 / PRE↓", "#FFAA66"),
            new("mixed", "Below SMA 20, above 200", "#FF6666"),
            new("below2", "Below SMA 20 and 200", "#8B0000"),
            new("pre", "PRE↑ near VWAP", "#90EE90"),
            new("none", "Not enough history", "#D3D3D3")
        }, "SM");

    public static readonly PaletteGroup Rsi = new("RS", "RS  RSI", "RSI zones and turns.",
        new PaletteEntry[]
        {
            new("oversold", "Oversold (≤ 35)", "#006400"),
            new("low", "Low (≤ 45)", "#77DD77"),
            new("neutral", "Neutral / short history", "#FFFF00"),
            new("high", "High (≥ 55)", "#FFAA66"),
            new("overbought", "Overbought (≥ 65)", "#FF6666"),
            new("rising", "Turning up from low", "#00CC44"),
            new("falling", "Turning down from high", "#CC0000")
        }, "RS");

    public static readonly PaletteGroup Breakout = new("BR", "BR  Breakout frequency",
        "How often price has pushed through its levels (low → extreme).",
        new PaletteEntry[]
        {
            new("low", "Low", "#006400"),
            new("mild", "Mild", "#90EE90"),
            new("moderate", "Moderate", "#FFCC66"),
            new("elevated", "Elevated", "#FFAA66"),
            new("high", "High", "#FF4444"),
            new("extreme", "Extreme", "#8B0000")
        }, "BR");

    public static readonly PaletteGroup Volume = new("VS", "VS  Volume / absorption",
        "Relative volume and absorption (AV).",
        new PaletteEntry[]
        {
            new("calm", "Calm", "#77DD77"),
            new("normal", "Normal", "#FCFFA4"),
            new("elevated", "Elevated", "#FFAA66"),
            new("heavy", "Heavy", "#FF6666"),
            new("spike", "Spike", "#FF0000"),
            new("absBull", "Absorption (bull)", "#195905"),
            new("absBear", "Absorption (bear)", "#8B0000")
        }, "VS");

    public static readonly PaletteGroup Bollinger = new("BB", "BB  Bollinger / FR",
        "Band breaks, squeeze and failed retail (FR).",
        new PaletteEntry[]
        {
            new("bull", "Bull break", "#77DD77"),
            new("bear", "Bear break", "#FF6666"),
            new("squeeze", "Squeeze", "#FFFF00"),
            new("none", "No signal", "#D3D3D3"),
            new("fr", "Failed retail (FR)", "#FF0000")
        }, "BB");

    /// <summary>WM — the single momentum + warning chip (MACD), with the wash (W) and retail trap (T)
    /// warning.</summary>
    public static readonly PaletteGroup Wash = new("WM", "WM  Wash / MACD",
        "MACD momentum, and the wash (W) / retail trap (T) warning.",
        new PaletteEntry[]
        {
            new("strongBull", "Strong bullish", "#77DD77"),
            new("bull", "Bullish", "#90EE90"),
            new("weak", "Weak / fading", "#FFB347"),
            new("bear", "Bearish", "#FF6666"),
            new("wash", "Wash (W) / trap (T)", "#FF0000")
        }, "WM");

    /// <summary>The small %R square left of the price.</summary>
    public static readonly PaletteGroup Williams = new("WR", "W  Williams %R square",
        "The small square left of the price.",
        new PaletteEntry[]
        {
            new("strongOversold", "Strongly oversold", "#006400"),
            new("oversold", "Oversold", "#77DD77"),
            new("neutral", "Neutral", "#EFCC00"),
            new("nearOverbought", "Near overbought", "#FFAA66"),
            new("overbought", "Overbought", "#FF4444"),
            new("none", "Not loaded", "#D3D3D3")
        }, "WR");

    // The signal chip groups, in the order the Customize window shows them.
    public static readonly IReadOnlyList<PaletteGroup> SignalGroups = new[]
    {
        Pattern, Sma, Rsi, Breakout, Volume, Bollinger, Wash, Williams
    };

    /// <summary>SR — the chip that shows how a stock is doing against its own sector, under the
    /// Stability chips, with the same green → red story.</summary>
    public static readonly PaletteGroup SectorRs = new("SR", "SR  Sector relative strength",
        "How this stock’s 20-day return compares with its sector ETF. Under the Stability chips.",
        new PaletteEntry[]
        {
            new("leading", "Leading (RS > 1.08)", "#006600"),
            new("ahead", "Slightly ahead (RS > 1.03)", "#77DD77"),
            new("inline", "In line (0.97–1.03)", "#FFFF00"),
            new("behind", "Behind (RS < 0.97)", "#FFB347"),
            new("lagging", "Lagging (RS < 0.92)", "#8B0000")
        }, "SR");

    // Crowd-flow levels — Point of Control (centre) and Value Area High/Low.

    public static readonly PaletteGroup Poc = new("WC", "WC  Point of control",
        "Session / weekly POC on the Earnings row. Same colors if a PC chip is painted.",
        new PaletteEntry[]
        {
            new("near", "Near the level", "#77DD77"),
            new("below", "Below the level", "#90EE90"),
            new("highPx", "Extended, expensive name", "#E8F5E9"),
            new("midPx", "Extended, mid-price name", "#FCFFA4"),
            new("above", "Extended above", "#FFB347")
        }, "WC", "PC");

    public static readonly PaletteGroup Vah = new("VA", "VA  Value area high",
        "Session VAH (resistance) on the Earnings row.",
        new PaletteEntry[]
        {
            new("above", "Price above VAH", "#FF6D6D"),
            new("near", "Near VAH", "#77DD77"),
            new("below", "Below VAH", "#FCFFA4")
        }, "VA");

    public static readonly PaletteGroup Val = new("VL", "VL  Value area low",
        "Session VAL (support) on the Earnings row.",
        new PaletteEntry[]
        {
            new("below", "Price below VAL", "#FF6D6D"),
            new("near", "Near VAL", "#77DD77"),
            new("above", "Above VAL", "#FCFFA4")
        }, "VL");

    // The three market figures — correlation, beta, alpha — keep their own green / off-white / red
    // bands on the Market row.
    public static readonly PaletteGroup Corr = new("C1", "C1  Correlation vs S&P 500",
        "1-year correlation vs the S&P 500, on the Market row.",
        new PaletteEntry[]
        {
            new("high", "High (corr > 0.70)", "#006400"),
            new("mid", "Mid (corr > 0.40)", "#FCFFA4"),
            new("low", "Low (corr ≤ 0.40)", "#FF6666")
        }, "C1");

    public static readonly PaletteGroup Beta = new("C3", "C3  Beta vs S&P 500",
        "1-year beta vs the S&P 500, on the Market row.",
        new PaletteEntry[]
        {
            new("low", "Low (beta < 0.8)", "#006400"),
            new("mid", "Mid (beta < 1.3)", "#FCFFA4"),
            new("high", "High (beta ≥ 1.3)", "#FF6666")
        }, "C3");

    public static readonly PaletteGroup Alpha = new("C5", "C5  Alpha vs S&P 500",
        "1-year annualized alpha vs the S&P 500, on the Market row.",
        new PaletteEntry[]
        {
            new("strong", "Strong (alpha > 5%)", "#006400"),
            new("positive", "Positive (alpha > 0)", "#77DD77"),
            new("flat", "Flat (alpha > −2%)", "#FCFFA4"),
            new("negative", "Negative (alpha ≤ −2%)", "#FF6666")
        }, "C5");

    /// <summary>
    /// This list order decides the Customize window order; GroupFor also searches it after
    /// SignalGroups.
    /// </summary>
    public static readonly IReadOnlyList<PaletteGroup> ExtraChipGroups = new[]
    {
        SectorRs, Poc, Val, Vah, Corr, Beta, Alpha
    };

    /// <summary>
    /// The single-letter ids here must stay unique and must not clash with any exact chip id in the
    /// other groups.
    /// </summary>
    public static readonly PaletteGroup StabilityRatings = Ratings("R", "Stability  R01–R11", "R01–R11");
    public static readonly PaletteGroup EarningsRatings = Ratings("E", "Earnings  E01–E06", "E01–E06");
    public static readonly PaletteGroup MarketRatings = Ratings("M", "Market  M01–M06", "M01–M06");
    public static readonly PaletteGroup QualityRatings = Ratings("S", "Quality  S01–S14", "S01–S14");

    public static readonly IReadOnlyList<PaletteGroup> RatingGroups = new[]
    {
        StabilityRatings,
        EarningsRatings,
        MarketRatings,
        QualityRatings
    };

    // Behind-title highlights (Stability / Earnings) — same green -> red story as the rating chips.
    public static readonly PaletteGroup StabilityTitle = new("STB", "Stability title",
        "Highlight behind the Stability title (from R1 composite risk and R4 profitability).",
        new PaletteEntry[]
        {
            new("stable", "Stable", "#C8E6C9"),
            new("moderate", "Moderate", "#E8F5E9"),
            new("caution", "Caution", "#FFF3CD"),
            new("risky", "Risky", "#FFE0B2"),
            new("high", "High risk", "#FFCDD2")
        }, "STB");

    /// <summary>
    /// A one-entry group; the chip id "ERN" is matched exactly in GroupFor.
    /// </summary>
    public static readonly PaletteGroup EarningsTitle = new("ERN", "Earnings title",
        "Highlight behind the Earnings title when earnings are due within 10 days.",
        new[] { new PaletteEntry("due", "Earnings soon", "#FF4444") }, "ERN");

    // The price chart itself: the two candle colours and the VWAP line.
    public static readonly PaletteGroup Chart = new("CHART", "Chart  Candles and VWAP",
        "The price chart on each card. Candles at the recommended color follow the daily change colors.",
        new PaletteEntry[]
        {
            new("up", "Candle up", "#3DDC84"),
            new("down", "Candle down", "#FF6666"),
            new("vwap", "VWAP line", "#F2C94C")
        }, "CHART");

    /// <summary>
    /// Charts are excluded from GroupFor, so chip ids never map onto candle colours.
    /// </summary>
    public static readonly IReadOnlyList<PaletteGroup> ChartGroups = new[] { Chart };

    /// <summary>
    /// Title highlights are reachable by GroupFor, using the ids "STB" and "ERN".
    /// </summary>
    public static readonly IReadOnlyList<PaletteGroup> TitleGroups = new[] { StabilityTitle, EarningsTitle };

    /// <summary>
    /// All four rating groups share the same three defaults, and the chip id equals the group id
    /// letter.
    /// </summary>
    private static PaletteGroup Ratings(string id, string title, string range) => new(
        id, title, $"Rating chips {range} (weekly analysis.csv).",
        new PaletteEntry[]
        {
            new("1", "1 · Strong", "#C5E2C3"),
            new("2", "2 · Moderate", "#D3D3D3"),
            new("3", "3 · Risky", "#ED7777")
        }, id);

    /// <summary>Everything the Customize window offers — the status chips, then the ratings, then the
    /// chart.</summary>
    public static IEnumerable<PaletteGroup> AllGroups
        => SignalGroups.Concat(ExtraChipGroups).Concat(RatingGroups).Concat(TitleGroups).Concat(ChartGroups);

    /// <summary>Ticker outline colours.</summary>
    public string TickerUp { get; set; }
    public string TickerDown { get; set; }
    /// <summary>Daily change % chip fill.</summary>
    public string ChangeUp { get; set; }
    public string ChangeDown { get; set; }

    /// <summary>Chat-open icon on the ticker strip — see <see cref="ChatIcons" />. Stored as its index
    /// so the JSON stays a plain number; out-of-range odd files are clamped, never thrown.</summary>
    public int ChatIcon { get; set; }

    /// <summary>The glyph the ticker strip's Chat control draws.</summary>
    [JsonIgnore]
    public string ChatGlyph => ChatIcons[Math.Clamp(ChatIcon, 0, ChatIcons.Length - 1)].Glyph;

    /// <summary>Hex overrides keyed "group.entry"; absent means the built-in default.</summary>
    public Dictionary<string, string> Colors { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full state-tinted ticker box (+) and (-) tickers vs the three-pill colors. On by default.
    /// </summary>
    public bool TickerByStatus { get; set; } = true;

    /// <summary>
    /// The copy has its own Colors dictionary, so editing a clone in the Customize window leaves
    /// Current untouched until it is assigned back.
    /// </summary>
    public CardPalette Clone() => new()
    {
        Colors = new Dictionary<string, string>(Colors, StringComparer.OrdinalIgnoreCase),
        TickerUp = TickerUp,
        TickerDown = TickerDown,
        ChangeUp = ChangeUp,
        ChangeDown = ChangeDown,
        TickerByStatus = TickerByStatus,
        ChatIcon = ChatIcon
    };

    /// <summary>
    /// Unlike Get, this has no default to fall back on and returns null when there is no valid
    /// override for the key; stored values are checked again in case Colors was filled directly.
    /// </summary>
    public string? Override(PaletteGroup group, string key)
        => Colors.TryGetValue($"{group.Id}.{key}", out var hex) && IsHex(hex) ? hex : null;

    /// <summary>
    /// An override that is not valid hex is ignored here rather than painted.
    /// </summary>
    public string Get(PaletteGroup group, PaletteEntry entry)
        => Colors.TryGetValue($"{group.Id}.{entry.Key}", out var hex) && IsHex(hex) ? hex : entry.Default;

    public void Set(PaletteGroup group, PaletteEntry entry, string hex)
    {
        var name = $"{group.Id}.{entry.Key}";
        // Storing the normalized form keeps saved files in one spelling, whatever case or missing
        // '#' the owner typed.
        var normalized = NormalizeHex(hex);
        // Picking the default again, or typing something that is not a hex code, removes the
        // override instead of storing it, so Colors holds only real differences from the built-ins
        // and an invalid entry resets the colour.
        if (normalized is null || string.Equals(normalized, entry.Default, StringComparison.OrdinalIgnoreCase))
            Colors.Remove(name);
        else
            Colors[name] = normalized;
    }

    /// <summary>
    /// The group a chip id belongs to. Lookup is by the exact chip id first; otherwise an id whose
    /// first character is a rating group's letter followed only by digits (<c>R01</c>–<c>R11</c> render
    /// on the Stability card, <c>S01</c>–<c>S14</c> on Quality, and so on). Never letter-only — plain
    /// two-letter chip ids (<c>WR</c>, <c>BB</c>, <c>RS</c>, …) are exact matches first.
    /// </summary>
    public static PaletteGroup? GroupFor(string? chipId)
    {
        if (string.IsNullOrEmpty(chipId))
            return null;
        // RatingGroups are left out here on purpose; their ids are single letters and are reached
        // only by the letter-plus-digits rule below.
        foreach (var group in SignalGroups.Concat(ExtraChipGroups).Concat(TitleGroups))
            if (group.Ids.Contains(chipId, StringComparer.OrdinalIgnoreCase))
                return group;
        // A rating id must be one letter followed only by digits, with at least one digit: "R07"
        // maps to Stability, but "R", "RX" and "R7A" return null. The exact-id loop runs first, so
        // two-letter chip ids such as "RS" or "SR" never reach this letter test.
        if (chipId.Length < 2 || !char.IsDigit(chipId[1]) || !chipId.Skip(1).All(char.IsDigit))
            return null;
        // Rating group ids are single upper-case letters, so "s03" is upper-cased to match
        // Quality.
        var letter = char.ToUpperInvariant(chipId[0]).ToString();
        return RatingGroups.FirstOrDefault(g => g.Id == letter);
    }

    /// <summary>
    /// The color a chip should actually be painted, from its own group's palette. Returns the given
    /// color unchanged when the chip belongs to no group or still shows its recommended fill.
    /// </summary>
    public string Map(string? chipId, string builtIn)
    {
        // With no overrides every colour is its default, so the group lookup is skipped entirely.
        if (builtIn is null || Colors.Count == 0)
            return builtIn;
        var group = GroupFor(chipId);
        if (group is null)
            return builtIn;
        // Matching is by the built-in colour the chip was painted with, not by state name. If two
        // entries in a group share a default, the first one wins; builtIn is trimmed, but the
        // stored defaults are compared as written.
        foreach (var entry in group.Entries)
            if (string.Equals(entry.Default, builtIn.Trim(), StringComparison.OrdinalIgnoreCase))
                return Get(group, entry);
        // A colour outside the group's listed defaults is passed through unpainted, so a chip
        // drawn in an unlisted colour ignores overrides.
        return builtIn;
    }

    public CardPalette Sanitized()
    {
        // Only keys naming a real group and entry survive; a key for a renamed or removed entry is
        // dropped on the next load or save. Because the set is case-insensitive, "rs.LOW" is kept
        // as written.
        var valid = AllGroups.SelectMany(g => g.Entries.Select(e => $"{g.Id}.{e.Key}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ticker and change colours that fail validation become null; ChatIcon is clamped, for
        // example 7 becomes 2 and -1 becomes 0.
        var clean = new CardPalette
        {
            TickerUp = NormalizeHex(TickerUp),
            TickerDown = NormalizeHex(TickerDown),
            ChangeUp = NormalizeHex(ChangeUp),
            ChangeDown = NormalizeHex(ChangeDown),
            TickerByStatus = TickerByStatus,
            ChatIcon = Math.Clamp(ChatIcon, 0, ChatIcons.Length - 1)
        };
        // A file containing "colors": null deserializes to a null dictionary; this guards against
        // that.
        foreach (var (key, hex) in Colors ?? new Dictionary<string, string>())
            if (key is not null && valid.Contains(key) && NormalizeHex(hex) is { } good)
                clean.Colors[key] = good;
        return clean;
    }

    public static string? NormalizeHex(string? hex)
    {
        // Null, empty and whitespace all become null, so callers can treat "no colour" and "bad
        // colour" the same way.
        var text = (hex ?? "").Trim();
        if (text.Length == 0)
            return null;
        // A bare "77dd77" is accepted by prefixing '#'; the result is upper-cased, so "77dd77"
        // becomes "#77DD77", which compares equal to the built-in defaults.
        if (text[0] != '#')
            text = "#" + text;
        return IsHex(text) ? text.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Only "#RRGGBB" or "#AARRGGBB" lengths pass, after trimming; a null input counts as empty and
    /// fails rather than throwing.
    /// </summary>
    private static bool IsHex(string text) => (text ?? "").Trim() is { Length: 7 or 9 } t
        && t.StartsWith('#')
        && t[1..].All(Uri.IsHexDigit);

    /// <summary>
    /// Case-insensitive reading accepts either casing of a key in a hand-edited file, while writing
    /// always uses camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>The chat-open icon choices: glyph and display name.</summary>
    public static readonly (string Glyph, string Name)[] ChatIcons =
    {
        ("\uE8BD", "Message"),
        ("\uE8F2", "Chat bubbles"),
        ("\uE90A", "Comment")
    };

    /// <summary>
    /// Load and Save both resolve the same file name, so changing it here orphans any existing
    /// file.
    /// </summary>
    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "card_colors.json");

    /// <summary>
    /// volatile, together with assigning a whole new instance, means readers on other threads see
    /// either the old palette or the fully built new one.
    /// </summary>
    private static volatile CardPalette _current = new();

    /// <summary>What new surfaces paint with. Replaced instead of mutated in place, so a reader thread
    /// never catches a half-edited one.</summary>
    public static CardPalette Current { get => _current; set => _current = (value ?? new CardPalette()).Sanitized(); }

    /// <summary>Missing, corrupt or unreadable → built-in colors; bad entries are dropped.</summary>
    public static CardPalette Load(string dataRoot)
    {
        // Only IO, JSON and access errors are caught; any other exception still propagates.
        try
        {
            var path = FilePath(dataRoot);
            // Deserializing "null" gives null, which falls back to defaults. Whatever the file
            // holds is passed through Sanitized, so hand-edited junk never reaches Current.
            return File.Exists(path) ? (JsonSerializer.Deserialize<CardPalette>(File.ReadAllText(path), Json) ?? new CardPalette()).Sanitized() : new CardPalette();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A bad file is not deleted or rewritten here; it is replaced only when Save is next
            // called.
            return new CardPalette();
        }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        // Saving the sanitized copy drops unknown keys and bad hex before it is written. Write
        // errors are not caught and reach the caller.
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(Sanitized(), Json));
    }
}

/// <summary>
/// Hex is optional; a row without one shows no swatch.
/// </summary>
public sealed record ChipTipRow(string Label, string Value, string? Hex = null);

public sealed record ChipTipKey(string? Hex, string? Text, bool Current);
