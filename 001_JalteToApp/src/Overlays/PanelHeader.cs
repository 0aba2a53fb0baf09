/*
 * A reusable panel title bar, built entirely in code as a Border wrapping a four-column Grid: an
 * icon badge, a stack of eyebrow, title and subtitle text, optional caller-supplied content, and a
 * close button. Six dependency properties hold the public state, and every change to any of them
 * funnels through Sync, which copies all values onto the child elements in one pass. The close
 * button's own Click is swallowed and re-raised as the header's bubbling CloseClick event, so
 * parents subscribe to the header rather than to an inner button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalteTo.App.Overlays;

/// <summary>
/// Branded header for the overlay panels. Frozen brushes keep it allocation-free; the
/// eyebrow is shown uppercase and the close button highlights on hover.
/// </summary>
public sealed class PanelHeader : Border
{
    /// <summary>
    /// Each property registers the same Changed callback, so setting any one of them re-runs Sync
    /// for all six; defaults are empty strings, a visible close button and no right-hand content.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(PanelHeader), new PropertyMetadata("\uE946", Changed));

    public static readonly DependencyProperty EyebrowProperty = DependencyProperty.Register(
        nameof(Eyebrow), typeof(string), typeof(PanelHeader), new PropertyMetadata("", Changed));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PanelHeader), new PropertyMetadata("", Changed));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(PanelHeader), new PropertyMetadata("", Changed));

    public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(
        nameof(ShowClose), typeof(bool), typeof(PanelHeader), new PropertyMetadata(true, Changed));

    public static readonly DependencyProperty RightProperty = DependencyProperty.Register(
        nameof(Right), typeof(object), typeof(PanelHeader), new PropertyMetadata(null, Changed));

    /// <summary>Raised when the close button is clicked (bubbles from the button).</summary>
    public static readonly RoutedEvent CloseClickEvent = EventManager.RegisterRoutedEvent(
        nameof(CloseClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PanelHeader));

    /// <summary>
    /// Shared static brushes, frozen once so every header instance and the close-button template
    /// can reference the same objects.
    /// </summary>
    private static readonly Brush Teal = Frozen(0x2E, 0xE6, 0xC5);
    private static readonly Brush Ink = Frozen(0xE8, 0xEE, 0xF5);
    private static readonly Brush Muted = Frozen(0x8B, 0x9B, 0xB0);
    private static readonly Brush Line = Frozen(0x22, 0x30, 0x39);
    private static readonly Brush TileBack = Frozen(0x11, 0x30, 0x2C);

    /// <summary>
    /// The child elements are created once in the constructor and never replaced; Sync only
    /// rewrites their text, visibility or content.
    /// </summary>
    private readonly TextBlock _glyph;
    private readonly TextBlock _eyebrow;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly ContentControl _right;
    private readonly Button _close;

    /// <summary>
    /// Freezing makes the brush read-only, which lets one instance be shared by many elements and
    /// template setters without change tracking.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public PanelHeader()
    {
        _glyph = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = Teal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _eyebrow = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = Teal,
        };

        _title = new TextBlock
        {
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        _subtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        _right = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        Padding = new Thickness(18, 13, 14, 13);
        CornerRadius = new CornerRadius(15, 15, 0, 0);
        BorderBrush = Line;
        BorderThickness = new Thickness(0, 0, 0, 1);
        // The gradient runs from relative point (0,0) to (1,0), so the stops at 0, 0.6 and 1 lay
        // out left to right; unlike the static brushes, this one is built per instance and not
        // frozen.
        Background = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(0x0A, 0x0F, 0x12), 0),
                new GradientStop(Color.FromRgb(0x0E, 0x16, 0x1A), 0.6),
                new GradientStop(Color.FromRgb(0x0B, 0x1A, 0x1A), 1),
            },
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));

        // With ShadowDepth 0 the drop shadow has no offset and spreads evenly around the badge as
        // a glow.
        var badge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Background = TileBack,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Opacity = 0.35, Color = Color.FromRgb(0x2E, 0xE6, 0xC5) },
            Child = _glyph,
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(_eyebrow);
        text.Children.Add(_title);
        text.Children.Add(_subtitle);

        // Focusable is false so clicking close does not pull keyboard focus away from the panel's
        // content.
        _close = new Button
        {
            Width = 30,
            Height = 30,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Close",
            Focusable = false,
            Template = CloseTemplate(),
        };
        // Marking the button's Click handled stops it bubbling further; the header then raises
        // CloseClick with itself as source, so listeners see the header instead of the inner
        // button.
        _close.Click += (_, e) =>
        {
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(CloseClickEvent, this));
        };

        // The badge gets no Grid.SetColumn call, so it sits in column 0; the star-sized column 1
        // gives the text whatever width is left, which is what makes the title and subtitle trim
        // with an ellipsis.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        Grid.SetColumn(_right, 2);
        Grid.SetColumn(_close, 3);
        grid.Children.Add(badge);
        grid.Children.Add(text);
        grid.Children.Add(_right);
        grid.Children.Add(_close);
        Child = grid;

        // Property-changed callbacks fire only on changes, never for defaults, so this call is
        // what pushes the default glyph and close-button visibility onto the children.
        Sync();
    }

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

    public string Eyebrow { get => (string)GetValue(EyebrowProperty); set => SetValue(EyebrowProperty, value); }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }

    public bool ShowClose { get => (bool)GetValue(ShowCloseProperty); set => SetValue(ShowCloseProperty, value); }

    public object? Right { get => GetValue(RightProperty); set => SetValue(RightProperty, value); }

    public event RoutedEventHandler CloseClick
    {
        add => AddHandler(CloseClickEvent, value);
        remove => RemoveHandler(CloseClickEvent, value);
    }

    /// <summary>
    /// All six properties share this callback; Sync only assigns values, so re-applying every
    /// property on each change stays cheap.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PanelHeader)d).Sync();

    private void Sync()
    {
        // _title serves as the marker that the child elements have been built.
        if (_title is null)
        {
            return; // a DP changed before the ctor ran
        }

        _glyph.Text = Glyph;
        // Null is treated as empty, and invariant-culture uppercasing keeps the result independent
        // of the current culture, so "settings" always becomes "SETTINGS".
        _eyebrow.Text = (Eyebrow ?? "").ToUpperInvariant();
        // An empty eyebrow or subtitle is collapsed so it takes no vertical space; the title is
        // never collapsed, even when empty.
        _eyebrow.Visibility = string.IsNullOrEmpty(Eyebrow) ? Visibility.Collapsed : Visibility.Visible;
        _title.Text = Title;
        _subtitle.Text = Subtitle;
        _subtitle.Visibility = string.IsNullOrEmpty(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        // Right accepts any object: a UI element is shown directly, while other values are
        // rendered by the ContentControl.
        _right.Content = Right;
        _close.Visibility = ShowClose ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The template is assembled with FrameworkElementFactory, and the parts are named "bd" and "x"
    /// so the hover trigger's setters can target them by name.
    /// </summary>
    private static ControlTemplate CloseTemplate()
    {
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(BackgroundProperty, Brushes.Transparent);
        bd.SetValue(BorderThicknessProperty, new Thickness(1));
        bd.SetValue(BorderBrushProperty, Brushes.Transparent);

        var glyph = new FrameworkElementFactory(typeof(TextBlock), "x");
        glyph.SetValue(TextBlock.TextProperty, "\uE711");
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 11.0);
        glyph.SetValue(TextBlock.ForegroundProperty, Muted);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(glyph);

        // While IsMouseOver is true the trigger swaps the border background, border brush and
        // glyph colour; when it turns false, the values set on the factories return. A new
        // template, including a new frozen hover brush, is built for each header.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Frozen(0x16, 0x21, 0x2A), "bd"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Line, "bd"));
        hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, Ink, "x"));
        template.Triggers.Add(hover);
        return template;
    }
}
