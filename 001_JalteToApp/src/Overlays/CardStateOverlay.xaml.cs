using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Trades;

namespace JalteTo.App.Overlays;

/// <summary>A ticker card as it was at a trade's entry or exit, painted from the saved
/// <see cref="CardState"/>: price and change, the icons beside them, the levels and the chips.</summary>
public partial class CardStateOverlay : UserControl
{
    public event Action? Closed;

    public CardStateOverlay()
    {
        InitializeComponent();
    }

    public void ShowState(string title, CardState state)
    {
        TitleText.Text = title;
        Body.Children.Clear();

        var head = new WrapPanel();
        head.Children.Add(Text(state.Ticker, 20, FontWeights.Bold));
        if (Glyph(state.RightOfTicker) is { } rt) head.Children.Add(rt);
        var price = new Border
        {
            Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(12, 0, 0, 0), CornerRadius = new CornerRadius(4),
            Background = IconPickerPopup.Brush(state.PriceFill) ?? Brushes.Transparent,
            Child = Text(state.PriceText ?? Num(state.Last), 18, FontWeights.SemiBold),
        };
        head.Children.Add(price);
        if (Glyph(state.RightOfPrice) is { } rp) head.Children.Add(rp);
        if (Glyph(state.Favorite) is { } fav) head.Children.Add(fav);
        Body.Children.Add(head);

        var change = Text(state.ChangeText ?? "", 13, FontWeights.Normal);
        if (!string.IsNullOrWhiteSpace(state.ChangeBrush)) change.SetResourceReference(TextBlock.ForegroundProperty, state.ChangeBrush);
        change.Margin = new Thickness(0, 4, 0, 0);
        Body.Children.Add(change);
        if (!string.IsNullOrWhiteSpace(state.LastSource))
            Body.Children.Add(Muted("Price from " + state.LastSource));
        if (!string.IsNullOrWhiteSpace(state.PatternPhase))
            Body.Children.Add(Muted($"Pattern: {state.PatternPhase} {state.PatternSide}".Trim()));

        var levels = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        levels.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        levels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (label, value) in new (string, decimal?)[]
                 {
                     ("SMA 20", state.Sma20), ("SMA 200", state.Sma200), ("RSI", state.Rsi), ("VWAP", state.Vwap),
                     ("VAH", state.Vah), ("POC", state.Poc), ("VAL", state.Val), ("ATR", state.Atr),
                     ("Target", state.PriceTarget), ("Rel. volume", state.RelVolume),
                 })
        {
            if (value is null) continue;
            levels.RowDefinitions.Add(new RowDefinition());
            var l = Muted(label);
            var v = Text(Num(value), 13, FontWeights.Normal);
            l.Margin = new Thickness(0, 1, 16, 1);
            Grid.SetRow(l, levels.RowDefinitions.Count - 1);
            Grid.SetRow(v, levels.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            levels.Children.Add(l);
            levels.Children.Add(v);
        }
        if (state.WilliamsFill is { } wf && IconPickerPopup.Brush(wf) is { } wb)
        {
            levels.RowDefinitions.Add(new RowDefinition());
            var l = Muted("Williams %R");
            var sw = new Border { Width = 14, Height = 14, Background = wb, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3) };
            Grid.SetRow(l, levels.RowDefinitions.Count - 1);
            Grid.SetRow(sw, levels.RowDefinitions.Count - 1);
            Grid.SetColumn(sw, 1);
            levels.Children.Add(l);
            levels.Children.Add(sw);
        }
        Body.Children.Add(levels);

        foreach (var (heading, chips) in new[] { ("CHIPS", state.Chips), ("ICONS", state.NamedSlots) })
        {
            if (chips.Count == 0) continue;
            var label = Muted(heading);
            label.Margin = new Thickness(0, 12, 0, 4);
            label.FontWeight = FontWeights.Bold;
            Body.Children.Add(label);
            var wrap = new WrapPanel();
            foreach (var chip in chips)
                wrap.Children.Add(new Border
                {
                    Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4), CornerRadius = new CornerRadius(4),
                    Background = IconPickerPopup.Brush(chip.Fill) ?? Brushes.Transparent,
                    BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(string.IsNullOrEmpty(chip.Fill) ? 1 : 0),
                    ToolTip = chip.Id,
                    Child = Text(string.IsNullOrEmpty(chip.Label) ? "—" : chip.Label, 11, FontWeights.Normal),
                });
            Body.Children.Add(wrap);
        }
    }

    private static string Num(decimal? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "—";

    private static TextBlock? Glyph(GlyphState? g) =>
        string.IsNullOrWhiteSpace(g?.Glyph) ? null : new TextBlock
        {
            Text = g!.Glyph, FontSize = 16, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol, Segoe UI"),
            Foreground = IconPickerPopup.Brush(g.Color) ?? Brushes.Gold,
        };

    private static TextBlock Text(string text, double size, FontWeight weight)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        return t;
    }

    private static TextBlock Muted(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
        return t;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}
