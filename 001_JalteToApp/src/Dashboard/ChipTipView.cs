/*
 * Turns a decoded ChipTip model into a WPF popup body: a narrow vertical stack with a header and
 * badge, an optional cadence note, a label/value grid, notes, a state key, and then update, stale
 * and footer lines. ToolTipFor(string) decodes the hover text first and falls back to the raw
 * string when decoding yields null. Every colour goes through Hex, which returns a frozen brush or
 * the shared grey Fallback when the text doesn't parse. Row and key colours first pass through
 * CardPalette.Current.Map, so the active palette can swap a state's colour. Theme brushes come
 * from application resources and also fall back to the same grey.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

/// <summary>The structured chip hover popup. It sets out a chip's state in words next to its
/// colour: a header with the badge, a two-column value block, notes, a key of every state with
/// the current one marked, the update time and a stale warning.</summary>
public static class ChipTipView
{
    /// <summary>
    /// The brush is frozen once and shared by every popup. It serves both missing theme resources
    /// and colour strings that fail to parse.
    /// </summary>
    private static readonly Brush Fallback = Freeze(new SolidColorBrush(Color.FromRgb(0xe6, 0xe9, 0xee)));

    /// <summary>Builds the popup body as a single column.</summary>
    public static FrameworkElement Build(ChipTip tip)
    {
        // The theme brushes are looked up on every Build call, so a popup built after a resource
        // change picks up the new brushes.
        var ink = Res("Brush.CardInk");
        var muted = Res("Brush.CardInkMuted");

        // The width bounds keep the popup narrow, and the wrapping TextBlocks inside reflow within
        // the 330 limit.
        var panel = new StackPanel { MaxWidth = 330, MinWidth = 220 };

        // Header: the chip's plain name, with the shown state as a filled badge when there is one.
        var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
        // The badge must be added before the title. With LastChildFill, the last child (the title)
        // takes the remaining width, while the badge docks right.
        if (tip.ShownBadge.Length > 0)
        {
            // The badge colour goes straight through Hex and skips the palette mapping used for
            // row and key dots.
            var badge = new Border
            {
                Background = Hex(tip.ShownBadgeHex),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = tip.ShownBadge,
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                },
            };
            DockPanel.SetDock(badge, Dock.Right);
            head.Children.Add(badge);
        }
        head.Children.Add(new TextBlock
        {
            Text = tip.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(head);

        if (!string.IsNullOrWhiteSpace(tip.CadenceNote))
            panel.Children.Add(Small(tip.CadenceNote, muted, new Thickness(0, 0, 0, 6)));

        // The two-column value block.
        if (tip.Rows.Count > 0)
        {
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 2, 0, 2) };
            // Labels get a fixed 78-unit column, and the star column gives values all remaining
            // width. Row i puts label and value on the same Auto-height row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < tip.Rows.Count; i++)
            {
                var row = tip.Rows[i];
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = row.Label,
                    FontSize = 11.5,
                    Foreground = muted,
                    Margin = new Thickness(0, 1, 6, 1),
                };
                System.Windows.Controls.Grid.SetRow(label, i);
                grid.Children.Add(label);

                var value = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                              Margin = new Thickness(0, 1, 0, 1) };
                // A dot appears only when the row carries a colour string. Otherwise the value
                // text starts at the left edge.
                if (!string.IsNullOrWhiteSpace(row.Hex))
                    value.Children.Add(Dot(Mapped(tip.ChipId, row.Hex), 9,
                                           new Thickness(0, 0, 5, 0)));
                // A horizontal StackPanel measures children with unlimited width, so the MaxWidth
                // is what lets this text wrap at all.
                value.Children.Add(new TextBlock { Text = row.Value, FontSize = 12.5,
                                                    Foreground = ink, TextWrapping = TextWrapping.Wrap,
                                                    MaxWidth = 240 });
                System.Windows.Controls.Grid.SetRow(value, i);
                System.Windows.Controls.Grid.SetColumn(value, 1);
                grid.Children.Add(value);
            }
            panel.Children.Add(grid);
        }

        // Notes use the main ink brush rather than the muted one, so they stand out from the
        // cadence and update lines.
        foreach (var note in tip.Notes)
            panel.Children.Add(Small(note, ink, new Thickness(0, 4, 0, 0), 11.5));

        // The key: every state with its colour as a dot and its text beside it, the current one
        // marked, under a divider.
        if (tip.Key.Count > 0)
        {
            panel.Children.Add(Rule(muted));
            var key = new WrapPanel { Margin = new Thickness(0, 0, 0, 0) };
            foreach (var entry in tip.Key)
            {
                var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                             Margin = new Thickness(0, 1, 10, 1) };
                // A Hex string starting with '#' is treated as a colour and drawn as a dot. Any
                // other string is shown as literal text in a small box.
                if (entry.Hex.StartsWith('#'))
                {
                    // The current state is marked twice over: its dot is 11 instead of 9 units and
                    // gets a 1.5 ink border, and its label turns ink and semibold.
                    var dot = Dot(Mapped(tip.ChipId, entry.Hex), entry.Current ? 11 : 9,
                                  new Thickness(0, 0, 4, 0));
                    if (entry.Current) { dot.BorderBrush = ink; dot.BorderThickness = new Thickness(1.5); }
                    item.Children.Add(dot);
                }
                else
                {
                    // No colour behind it — the entry shows its text, bordered when current.
                    item.Children.Add(new Border
                    {
                        BorderBrush = entry.Current ? ink : System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(entry.Current ? 1 : 0),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(2, 0, 2, 0),
                        Margin = new Thickness(0, 0, 3, 0),
                        Child = new TextBlock { Text = entry.Hex, FontSize = 11.5, Foreground = ink },
                    });
                }
                item.Children.Add(new TextBlock
                {
                    Text = entry.Text,
                    FontSize = 11,
                    Foreground = entry.Current ? ink : muted,
                    FontWeight = entry.Current ? FontWeights.SemiBold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                key.Children.Add(item);
            }
            panel.Children.Add(key);
        }

        // One divider serves both the update line and the stale note, and it appears only when at
        // least one of them has text.
        if (!string.IsNullOrWhiteSpace(tip.Updated) || !string.IsNullOrWhiteSpace(tip.Stale))
            panel.Children.Add(Rule(muted));
        if (!string.IsNullOrWhiteSpace(tip.Updated))
            panel.Children.Add(Small("Updated  " + tip.Updated, muted, new Thickness(0), 11));
        if (!string.IsNullOrWhiteSpace(tip.Stale))
        {
            // The amber-tinted, bordered stale note.
            var note = Hex("#33E0A100");
            var edge = Hex("#E0A100");
            var stale = new Border
            {
                Background = note,
                BorderBrush = edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new TextBlock { Text = "⚠  " + tip.Stale,
                                         FontSize = 11,
                                         FontWeight = FontWeights.SemiBold, Foreground = edge,
                                         TextWrapping = TextWrapping.Wrap },
            };
            panel.Children.Add(stale);
        }
        if (!string.IsNullOrWhiteSpace(tip.Foot))
        {
            // The footer is italic and sits 6 units below whatever precedes it.
            var foot = Small(tip.Foot, muted, new Thickness(0, 6, 0, 0), 11);
            foot.FontStyle = FontStyles.Italic;
            panel.Children.Add(foot);
        }

        return panel;
    }

    /// <summary>The popup for a chip's hover — the structured card when the text decodes,
    /// else the plain text itself.</summary>
    public static object? ToolTipFor(string? text)
    {
        // A null return lets the caller assign it directly to a ToolTip property and show nothing
        // for blank text.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var model = ChipTip.Decode(text);
        // The result is either the original string or a ToolTip, and the ToolTip property accepts
        // both.
        return model is null ? text : new ToolTip { Content = Build(model) };
    }

    /// <summary>
    /// This overload is for callers that already hold a decoded model and skips the text decoding.
    /// </summary>
    public static ToolTip ToolTipFor(ChipTip tip) => new() { Content = Build(tip) };

    // ── small helpers ────────────────────────────────────────────────────────

    private static TextBlock Small(string text, Brush brush, Thickness margin, double size = 11)
    {
        return new TextBlock { Text = text, FontSize = size, Foreground = brush, Margin = margin,
                                TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// A 1-unit-high border filled with the muted brush at 35% opacity draws a faint horizontal
    /// divider.
    /// </summary>
    private static Border Rule(Brush brush) => new()
    {
        Height = 1, Background = brush, Opacity = 0.35, Margin = new Thickness(0, 6, 0, 5),
    };

    /// <summary>
    /// A corner radius of half the size turns the square border into a circle; for example, size 9
    /// gives radius 4.5.
    /// </summary>
    private static Border Dot(Brush fill, double size, Thickness margin) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = fill, Margin = margin, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The current palette's colour for this state, or the state's own colour.</summary>
    private static Brush Mapped(string chipId, string hex)
        => Hex(CardPalette.Current.Map(chipId, hex) ?? hex);

    /// <summary>
    /// When there is no running Application, or the key is missing or isn't a Brush, the grey
    /// Fallback is used.
    /// </summary>
    private static Brush Res(string key) => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Fallback;

    private static Brush Hex(string hex)
    {
        // ColorConverter accepts forms such as "#RRGGBB" and "#AARRGGBB". A FormatException yields
        // Fallback instead of breaking the popup.
        try { return Freeze(new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex))); }
        catch (FormatException) { return Fallback; }
    }

    /// <summary>
    /// A frozen brush is immutable, so one instance can be shared across many elements.
    /// </summary>
    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
}
