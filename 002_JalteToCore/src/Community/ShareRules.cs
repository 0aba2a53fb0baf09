/*
 * Checks and canonicalizes items users share to a community library: name and description limits
 * and filter checks, name-uniqueness lookups for some kinds, and per-kind payload parsing. Payload
 * readers deserialize JSON with the shared Json options, then build a fresh object from validated
 * fields only, so stored text comes from the sanitized copy and not the sender's raw text.
 * Normalize is the entry point: it rejects blank, oversized, NUL-bearing or non-object text, then
 * dispatches on kind. The static constructor sets Json before any member can read it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;

namespace JalteTo.Core.Community;

/// <summary>Validates and normalizes items shared to the library.</summary>
public static class ShareRules
{
    /// <summary>
    /// Name and description limits apply to the text after TickerChatRules.Clean, not to the raw
    /// input.
    /// </summary>
    public const int NameMin = 3;
    public const int NameMax = 40;
    public const int DescriptionMax = 280;
    public const int PointsPerShare = 5;
    public const int PointsPerMarkup = 3;
    /// <summary>
    /// Counted in characters of the raw payload, before trimming.
    /// </summary>
    public const int PayloadMax = 16000;
    /// <summary>
    /// Used as the upper clamp for a setup's CycleMin.
    /// </summary>
    public const int ListMax = 100;
    public const int GoodConfigUses = 3;

    /// <summary>The kinds whose names must be unique. Setups/thresholds stay free-for-all.</summary>
    public static bool UniqueNames(string kind) =>
        kind is not null && (string.Equals(kind, "appearance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "convergence", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "swing", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Nulls become empty and both sides are trimmed, so " Dawn " and "dawn" count as the same
    /// name.
    /// </summary>
    public static bool SameName(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns YOUR own share already using the name (same kind, ignoring case), or null if it's free.</summary>
    public static ShareItem? MyShareNamed(IEnumerable<ShareItem> items, string kind, string name) =>
        UniqueNames(kind) ? items.FirstOrDefault(i => i.Mine && string.Equals(i.Kind, kind, StringComparison.OrdinalIgnoreCase) && SameName(i.Name, name)) : null;

    /// <summary>A share of someone ELSE using the same name (same kind, ignoring case), or null if there is none.</summary>
    public static ShareItem? OthersShareNamed(IEnumerable<ShareItem> items, string kind, string name) =>
        UniqueNames(kind) ? items.FirstOrDefault(i => !i.Mine && string.Equals(i.Kind, kind, StringComparison.OrdinalIgnoreCase) && SameName(i.Name, name)) : null;

    /// <summary>The refusal the user reads when someone already holds the name.</summary>
    public static string NameTakenMessage(string name, string username, string kind = "appearance") =>
        $"A {ShareKinds.Label(kind)} named \"{name.Trim()}\" is already in the library"
        + (string.IsNullOrWhiteSpace(username) ? "" : $" (shared by @{username.Trim()})") + ". Pick a different name.";

    /// <summary>The refusal the user reads when THEY already shared this item.</summary>
    public static string DuplicateMessage(string name) => $"You already shared \"{name.Trim()}\". Update that share instead of sharing it again.";

    /// <summary>
    /// The match on "markup" is exact and case-sensitive, so "Markup" or null earn the regular
    /// share points.
    /// </summary>
    public static int PointsFor(string kind) => kind == "markup" ? PointsPerMarkup : PointsPerShare;

    /// <summary>Why the item can't be shared, or null when it can.</summary>
    public static string? Problem(string name, string? description)
    {
        // Both strings are cleaned first, and each check below returns on the first failure, so a
        // two-character name reports the name rule even when the description is also too long.
        var clean = TickerChatRules.Clean(name);
        var blurb = TickerChatRules.Clean(description);
        if (clean.Length < NameMin)
            return $"Give it a name (at least {NameMin} characters).";
        if (clean.Length > NameMax)
            return $"Keep the name to {NameMax} characters.";
        if (blurb.Length > DescriptionMax)
            return $"Keep the description to {DescriptionMax} characters.";
        // The filter check runs on the cleaned text, ahead of the chat-style rule checks.
        if (ChatFilter.WouldMask(clean) || ChatFilter.WouldMask(blurb))
            return "Please keep the name and description clean.";
        // An empty description skips the rule check; chat wording is rewritten so the message
        // speaks of shares.
        var descriptionProblem = blurb.Length > 0 ? TickerChatRules.Problem(blurb, DescriptionMax)?.Replace("in ticker chat", "in shares") : null;
        if (descriptionProblem != null)
            return descriptionProblem;
        return TickerChatRules.Problem(clean, NameMax)?.Replace("in ticker chat", "in shares");
    }

    /// <summary>
    /// Serializes the sanitized copy, so the stored name is setup.Name after cleaning.
    /// </summary>
    public static string SetupPayload(SetupDefinition setup) => JsonSerializer.Serialize(SanitizeSetup(setup, setup.Name), Json);

    /// <summary>
    /// Returns null for null, empty or malformed JSON, since the empty string fails to parse and
    /// the JsonException is caught.
    /// </summary>
    public static SetupDefinition? ReadSetup(string? payload, string name)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<SetupDefinition>(payload ?? "", Json);
            // The caller's name replaces whatever name the payload carried.
            return parsed is null ? null : SanitizeSetup(parsed, name);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Sorted so the same overrides always serialize to the same text.</summary>
    public static string ThresholdsPayload(Thresholds thresholds) =>
        JsonSerializer.Serialize(new SortedDictionary<string, decimal>(Thresholds.FromValues(thresholds.Overrides).Overrides.ToDictionary(p => p.Key, p => p.Value)), Json);

    /// <summary>
    /// The payload must be a flat JSON object of names to numbers; anything else fails to parse and
    /// yields null.
    /// </summary>
    public static Thresholds? ReadThresholds(string? payload)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, decimal>>(payload ?? "", Json);
            return parsed is null ? null : Thresholds.FromValues(parsed);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Canonical form of an appearance template.</summary>
    public static string AppearancePayload(AppearanceTemplate template) => JsonSerializer.Serialize(SanitizeAppearance(template, template.Name), Json);

    /// <summary>
    /// Unlike ReadSetup, it trims, strips a leading byte order mark and requires the text to start
    /// with '{' before deserializing, so arrays or bare values return null without a parse attempt.
    /// </summary>
    public static AppearanceTemplate? ReadAppearance(string? payload, string name)
    {
        try
        {
            var text = (payload ?? "").Trim().TrimStart('\uFEFF');
            if (text.Length == 0 || text[0] != '{')
                return null;
            var parsed = JsonSerializer.Deserialize<AppearanceTemplate>(text, Json);
            return parsed is null ? null : SanitizeAppearance(parsed, name);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Canonical payload for the kind, or null when it is unreadable.</summary>
    public static string? Normalize(string kind, string? payload, string name)
    {
        // A NUL character anywhere rejects the whole payload, as does an all-whitespace string.
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > PayloadMax || payload.Contains('\0'))
            return null;
        // A byte order mark is stripped only after trimming, and the text must open a JSON object;
        // for example "[1]" returns null here.
        var text = payload.Trim().TrimStart('\uFEFF');
        if (text.Length == 0 || text[0] != '{')
            return null;
        // Kind matching here is exact and case-sensitive, unlike UniqueNames. A setup survives
        // only with at least one known condition left after sanitizing, and thresholds only with
        // at least one modified value; every branch serializes the sanitized object, so the stored
        // text is canonical.
        return kind switch
        {
            "setup" => ReadSetup(payload, name) is { Conditions.Count: > 0 } setup ? JsonSerializer.Serialize(setup, Json) : null,
            "thresholds" => ReadThresholds(payload) is { ModifiedCount: > 0 } changed ? ThresholdsPayload(changed) : null,
            "appearance" => ReadAppearance(payload, name) is { } appearance ? JsonSerializer.Serialize(appearance, Json) : null,
            "convergence" => ReadCube(payload, name) is { } cube ? ConvergenceRecipe.Payload(cube) : null,
            "swing" => ReadSwing(payload, name) is { } cube ? SwingRecipe.Payload(cube) : null,
            _ => null,
        };
    }

    /// <summary>
    /// The name is cleaned and capped at NameMax; a 45-character clean name keeps its first 40
    /// characters, trimmed of trailing spaces, and an empty clean name keeps the cube's own name.
    /// </summary>
    public static ConvergenceCube? ReadCube(string? payload, string name)
    {
        var cube = ConvergenceRecipe.Read(payload);
        if (cube is null)
            return null;
        var clean = TickerChatRules.Clean(name);
        cube.Name = clean.Length == 0 ? cube.Name : clean.Length > NameMax ? clean[..NameMax].Trim() : clean;
        cube.Active = false; // receiving a cube never swaps the layout out from under the user
        return cube;
    }

    /// <summary>
    /// Same naming and deactivation rules as ReadCube, applied to swing cubes.
    /// </summary>
    public static SwingCube? ReadSwing(string? payload, string name)
    {
        var cube = SwingRecipe.Read(payload);
        if (cube is null)
            return null;
        var clean = TickerChatRules.Clean(name);
        cube.Name = clean.Length == 0 ? cube.Name : clean.Length > NameMax ? clean[..NameMax].Trim() : clean;
        cube.Active = false; // receiving a cube never swaps the layout out from under the user
        return cube;
    }

    /// <summary>Enum values validated, strings cleaned, unusable glyphs swapped for a default emoji — so a sender's file is never asked to be perfect, only safe.</summary>
    private static SetupDefinition SanitizeSetup(SetupDefinition s, string name)
    {
        // Condition ids are matched case-insensitively against the catalog; unknown ids are
        // dropped, and duplicates are removed before the count cap.
        var known = SetupConditionIds.Catalog.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the fields listed here carry over; any other field takes its default. Out-of-range
        // numbers are clamped, so an ExpectedMovePct of -5 becomes 0 and 2000 becomes 1000;
        // undefined enum values fall back; start and stop times must be among the schedule options
        // or become null.
        return new SetupDefinition
        {
            Name = TickerChatRules.Clean(name),
            Glyph = SanitizeGlyph(s.Glyph),
            Color = Hex(s.Color) ?? "#FFD700",
            Conditions = (s.Conditions ?? []).Where(known.Contains).Distinct(StringComparer.OrdinalIgnoreCase).Take(SetupConditionIds.Catalog.Count).ToList(),
            Direction = Enum.IsDefined(s.Direction) ? s.Direction : default,
            ExpectedMovePct = Math.Clamp(s.ExpectedMovePct, 0m, 1000m),
            FailurePct = Math.Clamp(s.FailurePct, 0m, 1000m),
            EvaluationPeriod = Enum.IsDefined(s.EvaluationPeriod) ? s.EvaluationPeriod : SetupEvalPeriod.Day,
            StartTime = SetupSchedule.SetupStartOptions.Contains(s.StartTime) ? s.StartTime : null,
            StopTime = SetupSchedule.SetupStopOptions.Contains(s.StopTime) ? s.StopTime : null,
            Market = Enum.IsDefined(s.Market ?? MarketFilter.Ignore) ? s.Market : MarketFilter.Ignore,
            Cycle = CycleBoard.Normalize(s.Cycle),
            CycleMin = Math.Clamp(s.CycleMin, 0, ListMax),
        };
    }

    /// <summary>
    /// Tag and highlight color strings are decoded and then encoded again, so only what the
    /// decoders accept survives; a blank input or blank result becomes null and is left out when
    /// written.
    /// </summary>
    private static AppearanceTemplate SanitizeAppearance(AppearanceTemplate t, string name)
    {
        var tags = string.IsNullOrWhiteSpace(t.DiscussionTagColors)
            ? null
            : DiscussionTags.Encode(DiscussionTags.Decode(t.DiscussionTagColors), DiscussionTags.DecodeSize(t.DiscussionTagColors));
        var highlights = string.IsNullOrWhiteSpace(t.PriceHighlightColors) ? null : PriceHighlights.Encode(PriceHighlights.Decode(t.PriceHighlightColors));
        // Required colors fall back to fixed defaults when Hex yields null, while optional colors
        // stay null; weight is clamped to 0 to 4 and both heights to 0 to 2.
        return new AppearanceTemplate
        {
            Name = TickerChatRules.Clean(name),
            WindowColor = Hex(t.WindowColor) ?? "#0F1419",
            CardColor = Hex(t.CardColor) ?? "#161C24",
            DarkCardText = t.DarkCardText,
            BoldTickerName = t.BoldTickerName,
            BoldDailyChange = t.BoldDailyChange,
            PriceChangeWeight = Math.Clamp(t.PriceChangeWeight, 0, 4),
            PriceChangeHeight = Math.Clamp(t.PriceChangeHeight, 0, 2),
            TickerHeight = Math.Clamp(t.TickerHeight, 0, 2),
            EmptyChipFill = Hex(t.EmptyChipFill),
            EmptyChipText = Hex(t.EmptyChipText),
            SectionStocksText = Hex(t.SectionStocksText),
            SectionCryptoText = Hex(t.SectionCryptoText),
            BoldColumnTitles = t.BoldColumnTitles,
            ShowHoverTooltips = t.ShowHoverTooltips,
            CardSideGap = ThemeColor.ClampSideGap(t.CardSideGap),
            CardRowGap = ThemeColor.ClampRowGap(t.CardRowGap),
            Layout = DashboardLayout.Normalize(t.Layout),
            PinColor = Hex(t.PinColor) ?? "#F2C94C",
            HitColor = Hex(t.HitColor) ?? "#3DDC84",
            MissColor = Hex(t.MissColor) ?? "#FF9E9E",
            StatusFontColor = Hex(t.StatusFontColor),
            StatusFill = SetupWidgetStyle.ClampStatusFill(t.StatusFill),
            FontColor = Hex(t.FontColor),
            HighlightColor = Hex(t.HighlightColor) ?? "#402F80ED",
            HighlightMode = Enum.IsDefined(t.HighlightMode) ? t.HighlightMode : SetupHighlightMode.Row,
            BoldRealized = t.BoldRealized,
            SetupHeaderBackground = Hex(t.SetupHeaderBackground),
            SetupHeaderFont = Hex(t.SetupHeaderFont),
            SetupHeaderAccent = Hex(t.SetupHeaderAccent),
            SetupHeaderBold = t.SetupHeaderBold,
            SetupHeaderMatchTop = t.SetupHeaderMatchTop,
            SetupBodyBackground = Hex(t.SetupBodyBackground),
            Setups = t.Setups is null ? null : SanitizeSetupStyle(t.Setups),
            Header = t.Header is null ? null : SanitizeHeader(t.Header),
            Card = t.Card?.Sanitized(),
            PriceHighlightColors = string.IsNullOrWhiteSpace(highlights) ? null : highlights,
            DiscussionTagColors = string.IsNullOrWhiteSpace(tags) ? null : tags,
        };
    }

    /// <summary>
    /// SaveSession is always set to true, whatever the sender's value; convergence, move and swing
    /// colors fall back to fixed defaults.
    /// </summary>
    private static SetupWidgetStyle SanitizeSetupStyle(SetupWidgetStyle s) => new()
    {
        PinColor = Hex(s.PinColor) ?? "#F2C94C",
        HitColor = Hex(s.HitColor) ?? "#3DDC84",
        MissColor = Hex(s.MissColor) ?? "#FF9E9E",
        FontColor = Hex(s.FontColor),
        StatusFontColor = Hex(s.StatusFontColor),
        StatusFill = SetupWidgetStyle.ClampStatusFill(s.StatusFill),
        HighlightColor = Hex(s.HighlightColor) ?? "#402F80ED",
        HighlightMode = Enum.IsDefined(s.HighlightMode) ? s.HighlightMode : SetupHighlightMode.Row,
        BoldRealized = s.BoldRealized,
        HoverHighlight = s.HoverHighlight,
        HoverDetails = s.HoverDetails,
        RowLayout = Enum.IsDefined(s.RowLayout) ? s.RowLayout : SetupRowLayout.Auto,
        BoldRows = s.BoldRows,
        SaveSession = true,
        HeaderBackground = Hex(s.HeaderBackground),
        HeaderFont = Hex(s.HeaderFont),
        HeaderAccent = Hex(s.HeaderAccent),
        HeaderBold = s.HeaderBold,
        HeaderMatchTop = s.HeaderMatchTop,
        PillsUseHeader = s.PillsUseHeader,
        BodyBackground = Hex(s.BodyBackground),
        ConvMetFont = Hex(s.ConvMetFont) ?? "#3DDC84",
        ConvMetFill = Hex(s.ConvMetFill) ?? "#303DDC84",
        ConvWaitFont = Hex(s.ConvWaitFont) ?? "#F2C94C",
        ConvWaitFill = Hex(s.ConvWaitFill) ?? "#30F2C94C",
        MoveUpColor = Hex(s.MoveUpColor) ?? "#3DDC84",
        MoveDownColor = Hex(s.MoveDownColor) ?? "#FF6666",
        SwingBuild = Hex(s.SwingBuild) ?? "#7B6CF6",
        SwingCryptoTile = Hex(s.SwingCryptoTile) ?? "#5B4FCF",
        SwingStockTile = Hex(s.SwingStockTile) ?? "#2F6B4F",
        SwingDayBar = Hex(s.SwingDayBar) ?? "#5A55D6",
        SwingStripFail = Hex(s.SwingStripFail) ?? "#F0A860",
        SwingStripTarget = Hex(s.SwingStripTarget) ?? "#8F8FFF",
        SwingAwayBack = Hex(s.SwingAwayBack) ?? "#FFF4C2",
        SwingAwayFont = Hex(s.SwingAwayFont),
        SwingLevelsUseConvergence = s.SwingLevelsUseConvergence,
    };

    private static HeaderStyle SanitizeHeader(HeaderStyle h)
    {
        // Market symbols are matched case-insensitively against instrument folder names.
        var known = MarketInstruments.All.Select(i => i.Folder).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank and unknown entries are dropped, and the rest are trimmed and deduplicated; if
        // "abc" is a known folder, [" abc", "ABC", ""] becomes ["abc"].
        var picks = (h.MarketSymbols ?? []).Where(s => !string.IsNullOrWhiteSpace(s) && known.Contains(s.Trim())).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MarketInstruments.All.Length).ToList();
        if (picks.Count == 0)
            picks = [.. MarketInstruments.Defaults]; // a missing/emptied picker falls back to the defaults
        return new HeaderStyle
        {
            HeaderBackground = Hex(h.HeaderBackground),
            HeaderFont = Hex(h.HeaderFont),
            HeaderAccent = Hex(h.HeaderAccent),
            WordmarkFlux = Hex(h.WordmarkFlux),
            WordmarkScalper = Hex(h.WordmarkScalper),
            WelcomeName = Hex(h.WelcomeName),
            WelcomeGlow = h.WelcomeGlow,
            WelcomeGlowColor = Hex(h.WelcomeGlowColor),
            NoticeBackground = Hex(h.NoticeBackground),
            NoticeFont = Hex(h.NoticeFont),
            TopBold = h.TopBold,
            InfoBold = h.InfoBold,
            MarketChipsBold = h.MarketChipsBold,
            InfoBandBackground = Hex(h.InfoBandBackground),
            InfoBackground = Hex(h.InfoBackground),
            InfoFont = Hex(h.InfoFont),
            InfoAccent = Hex(h.InfoAccent),
            MarketUp = Hex(h.MarketUp),
            MarketDown = Hex(h.MarketDown),
            MarketValue = Hex(h.MarketValue),
            MarketSymbols = picks,
            MarketDisplay = Enum.IsDefined(h.MarketDisplay) ? h.MarketDisplay : default,
        };
    }

    /// <summary>
    /// Glyph length is counted in UTF-16 characters, so the limit of 8 allows only short emoji
    /// sequences.
    /// </summary>
    private static string SanitizeGlyph(string? glyph)
    {
        // Cleaned first, so the length and rule checks below judge the cleaned text.
        var clean = TickerChatRules.Clean(glyph);
        // An empty, overlong or unclean glyph falls back to a default emoji.
        return clean.Length is > 8 or 0 || ChatFilter.WouldMask(clean) || TickerChatRules.Problem(clean, 8) is not null ? "🎯" : clean;
    }

    /// <summary>
    /// All color fields go through this one helper; a null result means no usable color, and
    /// callers then apply their default or leave the field empty.
    /// </summary>
    private static string? Hex(string? text) => CardPalette.NormalizeHex(text);

    /// <summary>The share day in the given time zone (UTC when none is given).</summary>
    public static string Day(DateTimeOffset now, TimeZoneInfo? eastern) =>
        (eastern is null ? now.UtcDateTime : TimeZoneInfo.ConvertTime(now, eastern).DateTime).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Importing lands the file as "Name (2)" etc. when the name is already taken, so nothing silently overwrites a preset.</summary>
    public static string UniqueName(string name, IEnumerable<string> taken)
    {
        // Names are compared case-insensitively; with "Dawn" and a taken list of "dawn" and "Dawn
        // (2)", the loop returns "Dawn (3)".
        var existing = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(name))
            return name;
        // The loop ends because the set is finite, so some numbered candidate is always free.
        for (var number = 2; ; number++)
        {
            var candidate = $"{name} ({number})";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Shared by every serialize and deserialize call in this class, so written payloads and parsed
    /// payloads follow the same naming and enum rules.
    /// </summary>
    public static readonly JsonSerializerOptions Json;

    static ShareRules()
    {
        // Web defaults give camelCase property names and case-insensitive reading; enums read and
        // write as strings; null values are omitted on write; nesting beyond depth 8 raises a
        // JsonException, which the readers catch and turn into null.
        Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 8,
        };
    }
}
