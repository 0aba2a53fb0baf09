using System.Windows;
using System.Windows.Media;
using JalteTo.Core.Display;

namespace JalteTo.App.Services;

/// <summary>
/// The dashboard's look as the cards and widgets read it: window and card colours, card text,
/// gaps, bold toggles, hover tips, chip weights and heights, the widget layout and icon colours.
/// Colours are published as application brushes ("Brush.TickerCard", "Brush.CardInk", …) that
/// the cards reference dynamically; the rest is read from here. <see cref="Changed"/> fires after
/// every change so live cards and the board re-apply; <see cref="IconColorsChanged"/> for the
/// widget icon colours.
/// </summary>
public static partial class DashboardTheme
{
    /// <summary>Any look change (colours, gaps, toggles, weights, layout).</summary>
    public static event Action? Changed;
    /// <summary>The widget icon colours changed.</summary>
    public static event Action? IconColorsChanged;

    public static string Layout { get; private set; } = "four";
    public static string IconColors { get; private set; } = "";
    public static bool DarkCardText { get; private set; }
    public static bool BoldTickerName { get; private set; } = true;
    public static bool BoldDailyChange { get; private set; }
    public static bool BoldColumnTitles { get; private set; }
    public static bool ShowHoverTooltips { get; private set; } = true;
    public static int SideGap { get; private set; } = ThemeColor.DefaultCardGap;
    public static int RowGap { get; private set; } = ThemeColor.DefaultCardGap;
    /// <summary>The price and daily-change chip weight (setting 0–4: Normal … Black; 2 SemiBold).</summary>
    public static FontWeight PriceChangeFontWeight { get; private set; } = FontWeights.SemiBold;
    /// <summary>Vertical stretch of the price and change chips (setting 0–2: 1.0, 1.15, 1.3).</summary>
    public static double PriceChangeStretch { get; private set; } = 1.0;
    /// <summary>Vertical stretch of the ticker name (setting 0–2, as above).</summary>
    public static double TickerStretch { get; private set; } = 1.0;

    private static readonly FontWeight[] Weights =
        [FontWeights.Normal, FontWeights.Medium, FontWeights.SemiBold, FontWeights.Bold, FontWeights.Black];
    private static readonly double[] Stretches = [1.0, 1.15, 1.3];

    private static string _card = ThemeColor.DefaultCard;
    private static string _emptyFill = "", _emptyText = "", _stocksText = "", _cryptoText = "";

    public static void SetPriceChangeWeight(int step)
    {
        PriceChangeFontWeight = Weights[Math.Clamp(step, 0, Weights.Length - 1)];
        Changed?.Invoke();
    }

    public static void SetPriceChangeHeight(int step)
    {
        PriceChangeStretch = Stretches[Math.Clamp(step, 0, Stretches.Length - 1)];
        Changed?.Invoke();
    }

    public static void SetTickerHeight(int step)
    {
        TickerStretch = Stretches[Math.Clamp(step, 0, Stretches.Length - 1)];
        Changed?.Invoke();
    }

    /// <summary>The fill and text of chips with no reading; empty means the card's own tint.</summary>
    public static void SetEmptyChipColors(string? fill, string? text)
    {
        _emptyFill = fill ?? "";
        _emptyText = text ?? "";
        Publish();
    }

    /// <summary>The stocks and crypto section titles; empty means the card text colour.</summary>
    public static void SetSectionColors(string? stocks, string? crypto)
    {
        _stocksText = stocks ?? "";
        _cryptoText = crypto ?? "";
        Publish();
    }

    /// <summary>The packed widget icon colours (see <see cref="WidgetIconColors"/>).</summary>
    public static void SetIconColors(string? packed)
    {
        IconColors = packed ?? "";
        IconColorsChanged?.Invoke();
    }

    public static void SetLayout(string? layout)
    {
        Layout = DashboardLayout.Normalize(layout ?? "");
        Changed?.Invoke();
    }

    /// <summary>Applies the whole dashboard look at once (start-up, settings saved, template applied).</summary>
    public static void Apply(string? dashboardBackground, string? cardBackground, bool darkCardText,
        int sideGap, int rowGap, bool boldTickerName, bool boldDailyChange, bool boldColumnTitles,
        bool showHoverTooltips, string? layout)
    {
        Brush("Brush.Window", ThemeColor.Normalize(dashboardBackground, ThemeColor.DefaultBackground));
        _card = ThemeColor.Normalize(cardBackground, ThemeColor.DefaultCard);
        DarkCardText = darkCardText;
        SideGap = ThemeColor.ClampSideGap(sideGap);
        RowGap = ThemeColor.ClampRowGap(rowGap);
        BoldTickerName = boldTickerName;
        BoldDailyChange = boldDailyChange;
        BoldColumnTitles = boldColumnTitles;
        ShowHoverTooltips = showHoverTooltips;
        Layout = DashboardLayout.Normalize(layout ?? "");
        Publish();
    }

    // Card-derived brushes: the ink is dark on a light card or with the dark-text toggle, and the
    // muted ink, borders and slot tints are that ink at lower opacity.
    private static void Publish()
    {
        var ink = DarkCardText || ThemeColor.IsLight(_card) ? "#1B2330" : "#E8EEF5";
        Brush("Brush.TickerCard", _card);
        Brush("Brush.CardInk", ink);
        Brush("Brush.CardInkMuted", ink, 160);
        Brush("Brush.CardBorder", ink, 40);
        Brush("Brush.IconSlot", ink, 28);
        Brush("Brush.PriceChip", ink, 18);
        Brush("Brush.SectionMuted", ink, 140);
        Brush("Brush.SectionStocks", ThemeColor.Normalize(_stocksText, ink));
        Brush("Brush.SectionCrypto", ThemeColor.Normalize(_cryptoText, ink));
        if (ThemeColor.TryParse(_emptyFill, out _, out _, out _)) Brush("Brush.IndicatorEmpty", _emptyFill);
        else Brush("Brush.IndicatorEmpty", ink, 20);
        if (ThemeColor.TryParse(_emptyText, out _, out _, out _)) Brush("Brush.IndicatorEmptyText", _emptyText);
        else Brush("Brush.IndicatorEmptyText", ink, 160);
        Brush("Brush.IndicatorEmptyBorder", ink, 50);
        Brush("Brush.ChangeIdle", ink, 160);
        Brush("Brush.TickerIdle", ink, 160);
        // The notice pills' accents: red for a failure or a required update, amber for a warning.
        Brush("Notice.Red", "#E5484D");
        Brush("Notice.Amber", "#E0A100");
        Brush("Notice.Teal", "#2EC4B6");
        PublishPalette();
        Changed?.Invoke();
    }

    /// <summary>The up/down change and ticker brushes from the card palette (DashboardTheme.Palette.cs).</summary>
    static partial void PublishPalette();

    private static void Brush(string key, string hex, byte alpha = 255)
    {
        if (!ThemeColor.TryParse(hex, out int r, out int g, out int b)) return;
        var brush = new SolidColorBrush(Color.FromArgb(alpha, (byte)r, (byte)g, (byte)b));
        brush.Freeze();
        if (Application.Current is { } app) app.Resources[key] = brush;
    }
}
