using System.Text.Json;
using System.Text.Json.Serialization;
using JalteTo.Core.Market;

namespace JalteTo.Core.Display;

// Whether two appearance templates render the same look, field for field, including the setup widget.
// Normalizes through serialization (camelCase, enums as names); a legacy template with no stored setup
// widget compares on the colour fields it carries, matching how it'll be applied.
public static class AppearanceCompare
{
    /// <summary>
    /// Camel case and enum names make both sides serialize the same way, so the string comparison
    /// is on equal terms.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static bool SameLook(AppearanceTemplate current, AppearanceTemplate scheme)
    {
        // A built-in scheme without a Card of its own compares as the default palette.
        var schemeCard = scheme.Card ?? (scheme.BuiltIn ? new CardPalette() : null);
        // The serialized forms compare ignoring case, so "#0f1419" and "#0F1419" count as the same
        // colour.
        return string.Equals(JsonSerializer.Serialize(Values(current, false), Json), JsonSerializer.Serialize(Values(scheme, true), Json), StringComparison.OrdinalIgnoreCase);

        // Card palettes compare on what they'd store (sanitized), and only when the scheme has one.
        // Each color list compares only when the scheme defines it — a legacy
        // scheme without them keeps any list already loaded.
        object Values(AppearanceTemplate t, bool isScheme) => new
        {
            t.WindowColor, t.CardColor, t.DarkCardText, t.BoldTickerName, t.BoldDailyChange, t.PriceChangeWeight, t.PriceChangeHeight, t.TickerHeight, t.EmptyChipFill, t.EmptyChipText, t.BoldColumnTitles, t.ShowHoverTooltips, t.CardSideGap, t.CardRowGap, t.SectionStocksText, t.SectionCryptoText,
            Setups = SetupOf(t),
            Header = scheme.Header == null ? null : t.Header,
            Card = schemeCard == null ? null : (isScheme ? schemeCard : t.Card)?.Sanitized(),
            PriceHighlightColors = scheme.PriceHighlightColors is not null ? t.PriceHighlightColors : null,
            DiscussionTagColors = scheme.DiscussionTagColors is not null ? t.DiscussionTagColors : null,
        };
    }

    /// <summary>
    /// Goes through ToSetupStyle, so a legacy template compares on the style it would actually
    /// apply.
    /// </summary>
    internal static SetupWidgetStyle SetupOf(AppearanceTemplate t)
    {
        var setup = t.ToSetupStyle();
        // Fixed to true on both sides so a differing session flag never makes two looks unequal.
        setup.SaveSession = true;   // the stored flag isn't configuration
        return setup;
    }
}
