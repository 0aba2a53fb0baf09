using System.Windows;
using System.Windows.Media;

namespace JalteTo.App.Services;

/// <summary>
/// The colours of the app's dialogs and overlays (text, muted text, lines, fields, panels,
/// accent, danger, success), published as application resources ("Brush.Text", "Brush.Muted", …)
/// that the XAML and code look up by key. DialogTheme "Light" gives the light set; anything else
/// the dark one.
/// </summary>
public static class DialogPalette
{
    private static readonly (string Key, string Dark, string Light)[] Keys =
    [
        ("Brush.Background", "#0F1419", "#F4F6F8"),
        ("Brush.Panel",      "#161C24", "#FFFFFF"),
        ("Brush.Card",       "#1B222B", "#F9FAFB"),
        ("Brush.Field",      "#0B1015", "#FFFFFF"),
        ("Brush.Text",       "#E8EEF5", "#1B2330"),
        ("Brush.Muted",      "#8B9BB0", "#5B6778"),
        ("Brush.Dim",        "#5A6472", "#9AA3AF"),
        ("Brush.Line",       "#2A3440", "#D5DBE2"),
        ("Brush.Accent",     "#2EE6C5", "#0F9E86"),
        ("Brush.Danger",     "#FF7A6E", "#C8392B"),
        ("Brush.Success",    "#3DDC84", "#1E9E57"),
        ("BgPanel",          "#161C24", "#FFFFFF"),
        ("BgCard",           "#1B222B", "#F9FAFB"),
    ];

    /// <summary>Publishes the palette for <paramref name="theme"/>; dynamic references repaint at once.</summary>
    public static void Apply(string? theme)
    {
        bool light = string.Equals(theme?.Trim(), "Light", StringComparison.OrdinalIgnoreCase);
        var res = Application.Current.Resources;
        foreach (var (key, dark, lightHex) in Keys)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(light ? lightHex : dark));
            brush.Freeze();
            res[key] = brush;
        }
    }
}
