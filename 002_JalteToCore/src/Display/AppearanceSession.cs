using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Display;

// Which template is in effect, and stamping one onto the screens' settings + sidecars below.
// A session whose stored name is blank or names no template is pinned to the default.
public static class AppearanceSession
{
    /// <summary>
    /// Index 0 is the default, so the order of BuiltIns matters.
    /// </summary>
    public static AppearanceTemplate Default => AppearanceTemplateBook.BuiltIns[0];

    // Whether the stored pointer must be pinned to the default at session open: blank, or naming no template at all.
    public static bool NeedsDefault(string? storedName, string? dataRoot) =>
        string.IsNullOrWhiteSpace(storedName) ||
        AppearanceTemplateBook.Load(dataRoot).Find(storedName!.Trim()) is null;

    // Applies a template onto the screens — window/card colors, grid and palettes to the settings,

    // the header and card palette to their sidecars, the setup widget to its own sidecar (templates

    // predating it carry only its colors), and the name as the last one applied. Callers re-apply the live windows.

    public static void Write(AppearanceTemplate t, string? dataRoot, IAppSettings settings)
    {
        // Null optional strings are stored as empty strings, so clearing a colour in a template
        // also clears it in settings.
        settings.DashboardBackground = t.WindowColor;
        settings.TickerCardBackground = t.CardColor;
        settings.DarkCardText = t.DarkCardText;
        settings.BoldTickerName = t.BoldTickerName;
        settings.BoldDailyChange = t.BoldDailyChange;
        settings.PriceChangeWeight = t.PriceChangeWeight;
        settings.PriceChangeHeight = t.PriceChangeHeight;
        settings.TickerHeight = t.TickerHeight;
        settings.EmptyChipFill = t.EmptyChipFill ?? "";
        settings.EmptyChipText = t.EmptyChipText ?? "";
        settings.SectionStocksText = t.SectionStocksText ?? "";
        settings.SectionCryptoText = t.SectionCryptoText ?? "";
        settings.BoldColumnTitles = t.BoldColumnTitles;
        settings.ShowHoverTooltips = t.ShowHoverTooltips;
        settings.CardSideGap = t.CardSideGap;
        settings.CardRowGap = t.CardRowGap;
        settings.PriceHighlightColors = t.PriceHighlightColors ?? "";
        settings.DiscussionTagColors = t.DiscussionTagColors ?? "";
        settings.AppearanceTemplateName = t.Name;
        // Settings are saved before the sidecars, so a failure in a sidecar write leaves the
        // settings already changed.
        settings.Save();
        // The header sidecar only when the template carries one; the card palette always.
        t.Header?.Save(dataRoot);
        (t.Card ?? new()).Sanitized().Save(dataRoot);
        // Flat-field templates predate the style's session flag — start from the current file rather than defaults.
        var setupInherit = File.Exists(SetupWidgetStyle.FilePath(dataRoot)) ? SetupWidgetStyle.Load(dataRoot) : null;
        // When a setup file exists, its session flag carries over; without one, ToSetupStyle sets
        // the flag to true.
        t.ToSetupStyle(setupInherit).Save(dataRoot);
    }

    // The dashboard's startup default: pins the session pointer when nothing does or it names a name
    // that no longer exists.
    public static AppearanceTemplate? EnsureDefault(string? dataRoot, IAppSettings settings)
    {
        // Returns null when the stored name still resolves, and then nothing is written.
        if (!NeedsDefault(settings.AppearanceTemplateName, dataRoot)) return null;
        // Writing the default also stores its name, so the next startup check passes.
        Write(Default, dataRoot, settings);
        return Default;
    }
}
