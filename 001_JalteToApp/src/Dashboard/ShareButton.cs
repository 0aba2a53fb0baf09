using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The share affordance used by the alert cards and the hit stream: a small drawn glyph in a
/// fixed slot. Before a capture it is an outline in the card's tone color that gains a soft
/// band when hovered; once the image has been copied it becomes a muted check.
/// </summary>
public static class ShareButton
{
    // The upload-tray glyph: a tray with an arrow rising out of it, in path units of a 16x16 canvas.
    private const string GlyphShare = "M8,10 L8,2.5 M5,5.2 L8,2.5 L11,5.2 M3,9 L3,12.5 L13,12.5 L13,9";

    private const string GlyphHelp =
        // speech bubble, then a question mark ending in a dot.
        "M2.5,3 L13.5,3 L13.5,10.5 L7,10.5 L4,13 L4,10.5 L2.5,10.5 Z " +
        "M6.6,5.6 A1.5,1.5 0 1 1 8.6,7 C8.2,7.2 8,7.5 8,7.9 M8,9.2 L8,9.3";

    // Once a capture succeeds the slot shows a check, drawn inside the same fixed slot,
    // so the swap reflows nothing.
    private const string GlyphDone = "M3.5,8.4 L6.5,11.2 L12.5,4.8";

    /// <summary>
    /// Edge length of the square slot.
    /// </summary>
    public const double Size = 24;

    public static Brush HelpBrush()
    {
        // The fallback chain runs from the tag's fill, to its text color, to a fixed blue. Hex
        // returns null for an empty or malformed value, so each step falls through to the next.
        SolidColorBrush head = Hex(DiscussionTags.FillFor("help"))
                               ?? Hex(DiscussionTags.TextFor("help"))
                               ?? Hex("#5AA9FF");
        // Without a card background to measure against, the head color is used as is.
        Color? bg = PillContrast.ColorOf(
            System.Windows.Application.Current?.TryFindResource("Brush.TickerCard") as Brush);
        // With no card background found, the frozen head brush from Hex is returned unchanged.
        if (bg is null) return head;
        Color nh = head.Color;
        // Only the RGB channels are kept, so any alpha in the tag color is dropped before the
        // color is adjusted against the card background with 3.0 as the target.
        var brush = new SolidColorBrush(PillContrast.Fix(
            Color.FromRgb(nh.R, nh.G, nh.B), bg.Value, 3.0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds one share slot for the host card's per-entry Grid: kind <c>None</c> is a hidden
    /// slot (keeps the date column's alignment); otherwise the slot and its glyph in the given
    /// color - clickable when a handler is supplied, or a non-interactive "copied" check once
    /// the image has been offered.
    /// </summary>
    public static FrameworkElement Build(Kind kind, Brush color, string tip, Action? click)
    {
        // The 1px border is always there, transparent when idle, so the hover edge appears without
        // shifting the glyph.
        var slot = new Border
        {
            Width = Size,
            Height = Size,
            CornerRadius = new CornerRadius(6),
            // Transparent until interaction so the hover reads as a soft band rather than a
            // permanent chip.
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        // Hidden rather than Collapsed keeps the 24px slot in place, so the date column stays
        // aligned.
        if (kind == Kind.None) { slot.Visibility = Visibility.Hidden; return slot; }

        var doneInk = System.Windows.Application.Current?.TryFindResource(
            "Brush.CardInkMuted") as Brush ?? Brushes.Gray;
        bool done = kind == Kind.Done;
        Brush glyphColor = done ? doneInk : color;
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(kind switch { Kind.Hit => GlyphShare, Kind.Help => GlyphHelp, _ => GlyphDone }),
            Stroke = glyphColor,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        // The 16-unit glyph canvas is scaled into 14px and centered in the 24px slot, leaving the
        // same padding for every glyph.
        slot.Child = new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = new Canvas { Width = 16, Height = 16, Children = { glyph } },
        };

        slot.ToolTip = tip;
        ToolTipService.SetInitialShowDelay(slot, 250);
        // A done check, or a slot with no handler, gets a tooltip but no hand cursor, hover band
        // or click.
        if (done || click is null) return slot;

        slot.Cursor = Cursors.Hand;
        // The color's tinted wash lands on enter and clears on leave.
        var wash = Alpha(color, 32);
        var edge = Alpha(color, 85);
        slot.MouseEnter += (_, _) => { slot.Background = wash; slot.BorderBrush = edge; };
        slot.MouseLeave += (_, _) => { slot.Background = Brushes.Transparent; slot.BorderBrush = Brushes.Transparent; };
        // The event is marked handled so the click does not also bubble to the host card's own
        // handlers.
        slot.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return slot;
    }

    private static Brush Alpha(Brush b, byte a)
    {
        // Any brush that is not a SolidColorBrush, such as a gradient, is tinted from gray
        // instead.
        Color c = (b as SolidColorBrush)?.Color ?? Colors.Gray;
        var r = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        r.Freeze();
        return r;
    }

    /// <summary>
    /// A color string as a frozen brush, or null when it is empty or malformed.
    /// </summary>
    private static SolidColorBrush? Hex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            // Only a FormatException is caught, so any other conversion error propagates to the
            // caller.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The affordance's states: <c>None</c> a hidden slot; <c>Hit</c> the outline that lights
    /// up on hover (click to share); <c>Help</c> the help glyph, clickable the same way;
    /// <c>Done</c> the non-interactive check once the image has been captured.
    /// </summary>
    public enum Kind { None, Hit, Help, Done }
}
