using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalteTo.App.Overlays;

/// <summary>
/// A pop-up grid of glyphs and a row of colour swatches under a title. Clicking a glyph picks it
/// with the colour shown; Picked reports (glyph, "#RRGGBB") and the pop-up closes.
/// </summary>
public sealed class IconPickerPopup
{
    private readonly Popup _popup;
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
    private readonly Dictionary<string, Button> _glyphButtons = new();
    private readonly Dictionary<string, Button> _swatches = new(StringComparer.OrdinalIgnoreCase);
    private string _color = "#FFD700";

    public event Action<string, string>? Picked;

    public IconPickerPopup(FrameworkElement owner, IReadOnlyList<string> glyphs, IReadOnlyList<string> colors)
    {
        var grid = new UniformGrid { Columns = 10 };
        foreach (var glyph in glyphs)
        {
            var b = new Button
            {
                Content = glyph, Width = 30, Height = 30, Margin = new Thickness(1), FontSize = 15,
                FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol, Segoe UI"),
                Background = Brushes.Transparent, BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent,
            };
            b.Click += (_, _) => { _popup!.IsOpen = false; Picked?.Invoke(glyph, _color); };
            _glyphButtons[glyph] = b;
            grid.Children.Add(b);
        }
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var hex in colors)
        {
            var s = new Button
            {
                Width = 22, Height = 22, Margin = new Thickness(2), ToolTip = hex,
                Background = Brush(hex) ?? Brushes.Gray, BorderThickness = new Thickness(2),
            };
            s.Click += (_, _) => SetColor(hex);
            _swatches[hex] = s;
            row.Children.Add(s);
        }
        var body = new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Child = new StackPanel { Children = { _title, grid, row } },
        };
        body.SetResourceReference(Border.BackgroundProperty, "Brush.Panel");
        body.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
        body.SetResourceReference(TextElement.ForegroundProperty, "Brush.Text");
        _popup = new Popup
        {
            Child = body, StaysOpen = false, AllowsTransparency = true,
            Placement = PlacementMode.Bottom, PlacementTarget = owner,
        };
    }

    /// <summary>Opens under <paramref name="target"/> with the current glyph marked and its colour chosen.</summary>
    public void Open(UIElement target, string title, string? glyph, string? color)
    {
        _title.Text = title;
        SetColor(string.IsNullOrWhiteSpace(color) || Brush(color) is null ? "#FFD700" : color!);
        foreach (var (g, b) in _glyphButtons)
            b.BorderBrush = g == glyph ? Brushes.Gold : Brushes.Transparent;
        _popup.PlacementTarget = target;
        _popup.IsOpen = true;
    }

    private void SetColor(string hex)
    {
        _color = hex;
        foreach (var (h, s) in _swatches)
            s.BorderBrush = string.Equals(h, hex, StringComparison.OrdinalIgnoreCase) ? Brushes.White : Brushes.Transparent;
        foreach (var b in _glyphButtons.Values)
            b.Foreground = Brush(hex) ?? Brushes.Gold;
    }

    /// <summary>A frozen brush for "#RGB"/"#RRGGBB"/"#AARRGGBB" or a colour name; null when it
    /// doesn't parse.</summary>
    public static Brush? Brush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.Trim()));
            b.Freeze();
            return b;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }
}
