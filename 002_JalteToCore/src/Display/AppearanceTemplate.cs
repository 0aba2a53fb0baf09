using System.Text.Json.Serialization;
using JalteTo.Core.Market;

namespace JalteTo.Core.Display;

// One look for all program screens, as saved on disk: the dashboard window/card colors, the wallboard
// grid settings, the price-change highlight and tag palettes, and the setup widget style.
// BuiltIn marks programmatic defaults; disk JSON does not store that field.
public sealed class AppearanceTemplate
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Not written to disk, so a template read back from JSON always has an empty description.
    /// </summary>
    [JsonIgnore]
    public string Description { get; set; } = "";

    /// <summary>
    /// Never serialized: a template loaded from disk is never built in, and only code that
    /// constructs presets sets this.
    /// </summary>
    [JsonIgnore]
    public bool BuiltIn { get; set; }                  // bundled preset — can't be modified or deleted

    public string WindowColor { get; set; } = "#0F1419";   // app background, also the wall board's
    public string CardColor { get; set; } = "#161C24";     // card fill, also the wall board's tiles
    public bool DarkCardText { get; set; }
    public bool BoldTickerName { get; set; } = true;
    public bool BoldDailyChange { get; set; }
    public int PriceChangeWeight { get; set; } = 2;
    public int PriceChangeHeight { get; set; }
    public int TickerHeight { get; set; }
    public string? EmptyChipFill { get; set; }
    public string? EmptyChipText { get; set; }
    public string? SectionStocksText { get; set; }
    public string? SectionCryptoText { get; set; }
    public bool BoldColumnTitles { get; set; }
    public bool ShowHoverTooltips { get; set; } = true;
    public int CardSideGap { get; set; } = 8;
    public int CardRowGap { get; set; } = 8;
    public string Layout { get; set; } = "four";           // wall board only: four | nine | sixteen
    public string PinColor { get; set; } = "#F2C94C";
    public string HitColor { get; set; } = "#3DDC84";
    public string MissColor { get; set; } = "#FF9E9E";     // an expired, never-hit plan
    /// <summary>
    /// Stored as given here; it is clamped through SetupWidgetStyle.ClampStatusFill only when a
    /// setup style is built.
    /// </summary>
    public int StatusFill { get; set; } = 60;
    public string? StatusFontColor { get; set; }
    public string? FontColor { get; set; }                 // card text
    /// <summary>
    /// Eight hex digits with alpha first, unlike the six-digit RGB colours above.
    /// </summary>
    public string HighlightColor { get; set; } = "#402F80ED"; // translucent ARGB
    public bool BoldRealized { get; set; } = true;
    public SetupHighlightMode HighlightMode { get; set; }
    public string? SetupHeaderBackground { get; set; }
    public string? SetupHeaderFont { get; set; }
    public string? SetupHeaderAccent { get; set; }
    public bool SetupHeaderBold { get; set; } = true;
    public bool SetupHeaderMatchTop { get; set; } = true;
    public string? SetupBodyBackground { get; set; }
    // Setup widget fields are flat only for old readers.
    public SetupWidgetStyle? Setups { get; set; }
    public HeaderStyle? Header { get; set; }

    // Global card palette — rule text and plan rings, one list for the app and one
    // for the wallboard surface. Null on older templates; those fall back to the
    // legacy JSON properties below.
    public CardPalette? Card { get; set; }

    // Legacy flat color JSON.
    public string? PriceHighlightColors { get; set; }
    public string? DiscussionTagColors { get; set; }

    // The setup widget style this template applies; templates without a stored style build one
    // from the flat fields. The session flag carries over from the previous style.
    public SetupWidgetStyle ToSetupStyle(SetupWidgetStyle? previous = null)
    {
        // A stored style wins outright; the flat setup fields below are then ignored.
        if (Setups != null)
        {
            // Cloned so the session flag and clamp below never change the template's own stored
            // style.
            var style = Setups.Clone();
            // With no previous style the session flag defaults to true.
            style.SaveSession = previous?.SaveSession ?? true;
            style.StatusFill = SetupWidgetStyle.ClampStatusFill(style.StatusFill);
            return style;
        }
        return LegacySetupStyle(previous);
    }

    /// <summary>
    /// Builds the style from the flat fields for templates saved before Setups existed.
    /// </summary>
    private SetupWidgetStyle LegacySetupStyle(SetupWidgetStyle? previous) => new()
    {
        PinColor = PinColor,
        HitColor = HitColor,
        MissColor = MissColor,
        FontColor = FontColor,
        StatusFontColor = StatusFontColor,
        StatusFill = SetupWidgetStyle.ClampStatusFill(StatusFill),
        HighlightColor = HighlightColor,
        HighlightMode = HighlightMode,
        BoldRealized = BoldRealized,
        SaveSession = previous?.SaveSession ?? true,
        HeaderBackground = SetupHeaderBackground,
        HeaderFont = SetupHeaderFont,
        HeaderAccent = SetupHeaderAccent,
        HeaderBold = SetupHeaderBold,
        HeaderMatchTop = SetupHeaderMatchTop,
        BodyBackground = SetupBodyBackground,
    };
}
