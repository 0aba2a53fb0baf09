using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.App.Services;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

public partial class IndicatorBlock
{
    private const string FileColorsMissing = "#2C3642";
    private string? _tip;
    private ToolTip? _tipHost;

    public IndicatorBlock()
    {
        InitializeComponent();
        Focusable = true;
        // Subscribed once here, so tip content is refreshed every time the tooltip opens.
        ToolTipOpening += OnToolTipOpening;
    }

    public IndicatorBlock(string label)
        : this() => SetLabel(label);

    public string Label => LabelText.Text ?? "";

    /// <summary>
    /// Hex colour the chip was last painted with.
    /// </summary>
    public string? FillHex { get; private set; }

    public void SetLabel(string label)
    {
        LabelText.Text = label;
    }

    public void SetEmphasis(bool bold)
    {
        LabelText.FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold;
    }

    /// <summary>
    /// Resizes the chip and its label together from one percentage, so the box and the
    /// letter inside it always scale as a pair. The scale is clamped to 0.75–2 so a chip
    /// never squashes into uselessness.
    /// </summary>
    public void SetScale(double scale, double box = 16, double font = 8,
        double gap = 0.5)
    {
        // For example, scale 3 with the default box gives 16*2 = 32 for each side.
        var s = Math.Clamp(scale, 0.75, 2.0);
        var side = box * s;
        Width = side;
        Height = side;
        // The min and max are pinned to the same size, so a parent layout cannot stretch or
        // squeeze the tile.
        MinWidth = side;
        MaxWidth = side;
        MinHeight = side;
        MaxHeight = side;
        Margin = new Thickness(gap, 0.5 * s, gap, 0.5 * s);
        LabelText.FontSize = font * s;
        // The line height is rounded up, so at scale 1 an 8 font gets ceil(9.6) = 10.
        LabelText.LineHeight = Math.Ceiling(font * s * 1.2);
        LabelText.MaxWidth = side;
        Chip.CornerRadius = new CornerRadius(4 * s);
    }

    public void SetEmpty()
    {
        Chip.BorderThickness = new Thickness(1);
        FillHex = FileColorsMissing;
        Chip.SetResourceReference(Border.BackgroundProperty, "Brush.IndicatorEmpty");
        Chip.SetResourceReference(Border.BorderBrushProperty, "Brush.IndicatorEmptyBorder");
        LabelText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.IndicatorEmptyText");
    }

    public void SetFill(string hex)
    {
        // A value equal to the missing-colour marker takes the empty theme styling instead of
        // being painted as a normal fill.
        if (string.IsNullOrWhiteSpace(hex) || hex == FileColorsMissing)
        {
            SetEmpty();
            return;
        }
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            FillHex = hex;
            Chip.Background = brush;
            Chip.BorderBrush = brush;
            Chip.BorderThickness = new Thickness(1);

            // Dark text on bright fills, white on dark fills.
            int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
            LabelText.Foreground = luminance < 140 ? Brushes.White : Brushes.Black;
        } catch (FormatException) { SetEmpty(); }
    }

    /// <summary>
    /// A bare coloured letter with no chip box: background and border are transparent
    /// and the border has no thickness.
    /// </summary>
    public void SetGlyph(string hex)
    {
        // The raw value is recorded even when it is blank or cannot be parsed, unlike SetFill.
        FillHex = hex;
        Chip.Background = Brushes.Transparent;
        Chip.BorderBrush = Brushes.Transparent;
        Chip.BorderThickness = new Thickness(0);

        if (string.IsNullOrWhiteSpace(hex) || hex == FileColorsMissing)
        {
            LabelText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
            return;
        }
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            LabelText.Foreground = brush;
        } catch (FormatException) { LabelText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk"); }
    }

    /// <summary>
    /// Hover detail. The content is rebuilt the moment the tooltip opens
    /// (see <see cref="OnToolTipOpening"/>), so it always matches the current tip.
    /// </summary>
    public void SetTip(string? text)
    {
        // Blank or whitespace text clears the tip, so it is stored as null, the same as no tip.
        var next = string.IsNullOrWhiteSpace(text) ? null : text;
        // An unchanged tip, including blank going to blank, skips the rebuild, because ApplyHover
        // would replace open content.
        if (next == _tip)
        {
            return;
        }
        _tip = next;
        ApplyHover();
    }

    /// <summary>The raw tooltip source, rich or plain.</summary>
    public string? RawTip => _tip;

    /// <summary>
    /// The tooltip as plain text.
    /// </summary>
    public string? TipText => _tip == null ? null : ChipTip.Plain(_tip, false);

    public void ApplyHover()
    {
        var on = DashboardTheme.ShowHoverTooltips;
        if (on && _tip != null)
        {
            // One tooltip host is reused for the life of the control; it starts with empty content
            // and is filled when it opens.
            _tipHost ??= new ToolTip { Content = "" };
            // A tooltip that is already open does not raise the opening event again, so its
            // content is replaced directly.
            if (_tipHost.IsOpen)
            {
                _tipHost.Content = TipContent();
            }
            ToolTip = _tipHost;
        }
        else
        {
            ToolTip = null;
        }
        // Both the control and its inner border are switched, so with the setting off neither one
        // pops a tooltip.
        ToolTipService.SetIsEnabled(this, on);
        ToolTipService.SetIsEnabled(Chip, on);
    }

    private object? TipContent()
    {
        if (_tip == null)
        {
            return null;
        }
        var rich = ChipTip.Decode(_tip);
        return rich == null ? _tip : ChipTipView.Build(rich);
    }

    /// <summary>
    /// Tip content is built here, just before the tooltip shows, so a tip changed while the tooltip
    /// was closed is never shown stale.
    /// </summary>
    private void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (_tip == null || !DashboardTheme.ShowHoverTooltips)
        {
            return;
        }
        // Needed when the tooltip was assigned some way other than through ApplyHover, so a host
        // is never missing here.
        _tipHost ??= new ToolTip();
        _tipHost.Content = TipContent();
    }
}
