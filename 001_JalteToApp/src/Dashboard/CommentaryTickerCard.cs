/*
 * Builds one commentary board card entirely in code and repaints it in place. The constructor lays
 * out a four-row grid: a header with ticker and name on the left and price and change on the
 * right, a close-price polyline that takes the spare height, a wrap panel of chip pills, and a
 * footer with the cycle and listing text beside the setup text. Update can be called again and
 * again on the same card, because it rebuilds the line points and the chip pills from scratch each
 * time and records Ticker. Chips is a separate static step that turns a signal set into sorted,
 * de-duplicated labels. Card colours come from resource references, so they follow the theme,
 * while the up and down inks are frozen brushes shared by every card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// One ticker on the commentary board: the ticker and name, price and day change, the day's close
/// line, the signal chips, then the cycle score, listing age and the newest setup with its
/// status. Built in code; the board reuses one card per ticker and calls <see cref="Update"/>.
/// </summary>
public sealed class CommentaryTickerCard : UserControl
{
    /// <summary>
    /// Only Chips applies this cap; Update draws every label it is handed in d.Chips.
    /// </summary>
    private const int MaxChips = 6;
    /// <summary>
    /// Static and frozen, so one brush instance serves every card.
    /// </summary>
    private static readonly Brush UpInk = Frozen("#3DDC84"), DownInk = Frozen("#FF7A6E");

    /// <summary>
    /// The muted fields get Brush.CardInkMuted through Txt; the rest get Brush.CardInk.
    /// </summary>
    private readonly TextBlock _ticker = Txt(22, FontWeights.Bold), _name = Txt(12.5, FontWeights.Normal, muted: true),
        _price = Txt(20, FontWeights.SemiBold), _change = Txt(14, FontWeights.SemiBold),
        _cycle = Txt(12, FontWeights.SemiBold), _setup = Txt(12, FontWeights.Normal, muted: true);
    /// <summary>
    /// Stretch.Fill scales the raw index-by-0..1 points that Update adds to whatever size the grid
    /// row gives the line.
    /// </summary>
    private readonly Polyline _line = new() { StrokeThickness = 2, Stretch = Stretch.Fill, StrokeLineJoin = PenLineJoin.Round };
    private readonly WrapPanel _chips = new() { Margin = new Thickness(0, 6, 0, 0) };

    public CommentaryTickerCard()
    {
        Margin = new Thickness(5);
        var head = new DockPanel();
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Both sit right-aligned in the right-docked stack, so the price and the change line up on
        // their right edges.
        _price.HorizontalAlignment = _change.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(_price);
        right.Children.Add(_change);
        DockPanel.SetDock(right, Dock.Right);
        head.Children.Add(right);
        _name.TextTrimming = TextTrimming.CharacterEllipsis;
        // Added last, this stack is the DockPanel's fill child, so it takes the width left of the
        // price column and the name trims with an ellipsis instead of pushing the price away.
        head.Children.Add(new StackPanel { Children = { _ticker, _name } });

        var foot = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The cycle text keeps its own width on the left; _setup, as the last child, fills the
        // rest and trims when the setup name is long.
        DockPanel.SetDock(_cycle, Dock.Left);
        _cycle.Margin = new Thickness(0, 0, 10, 0);
        _setup.TextTrimming = TextTrimming.CharacterEllipsis;
        _setup.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Children.Add(_cycle);
        foot.Children.Add(_setup);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes the card's spare height, and MinHeight keeps room for the line when
        // the card is short.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 24 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _line.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(_line, 1); Grid.SetRow(_chips, 2); Grid.SetRow(foot, 3);
        grid.Children.Add(head); grid.Children.Add(_line); grid.Children.Add(_chips); grid.Children.Add(foot);

        var frame = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10), Child = grid };
        // Resource references, not fixed brushes, so a theme change recolours existing cards
        // without another Update.
        frame.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
        frame.SetResourceReference(Border.BorderBrushProperty, "Brush.CardBorder");
        Content = frame;
    }

    /// <summary>The ticker the card shows ("" before the first update).</summary>
    public string Ticker { get; private set; } = "";

    /// <summary>Chip labels for a card's live signals: the known indicators, in a steady order, at most six.</summary>
    public static IReadOnlyList<string> Chips(IReadOnlySet<string> signals)
        => (signals ?? new HashSet<string>()).Where(ConvergenceIndicators.Known)
            .OrderBy(ConvergenceIndicators.Group, StringComparer.Ordinal).ThenBy(s => s, StringComparer.Ordinal)
            .Select(ConvergenceIndicators.Label).Distinct().Take(MaxChips).ToList();

    /// <summary>Repaint from fresh data. With <paramref name="prices"/> off the price and change
    /// are hidden (the stream hides or delays prices); with <paramref name="cycle"/> off, the cycle score.</summary>
    public void Update(CommentaryCardData d, bool prices, bool cycle)
    {
        Ticker = d.Ticker;
        _ticker.Text = d.Ticker;
        _name.Text = d.Name;
        _name.Visibility = string.IsNullOrWhiteSpace(d.Name) ? Visibility.Collapsed : Visibility.Visible;

        // A missing change counts as up, so the line and change ink fall back to green.
        var up = (d.ChangePct ?? 0) >= 0;
        // Large prices drop the cents: 1234.5 shows as "1,235", while 98.765 shows as "98.77"; no
        // price shows as a dash.
        _price.Text = d.Price is { } p ? p.ToString(p >= 1000 ? "N0" : "N2", CultureInfo.InvariantCulture) : "—";
        _change.Text = d.ChangePct is { } c ? (c >= 0 ? "+" : "") + c.ToString("0.00", CultureInfo.InvariantCulture) + "%" : "";
        _change.Foreground = up ? UpInk : DownInk;
        // Collapsed, so the header closes up when the stream hides prices; the text is still set
        // for when they show again.
        _price.Visibility = _change.Visibility = prices ? Visibility.Visible : Visibility.Collapsed;

        // The close line, flat-scaled to the card; green when the day is up.
        var closes = d.Closes ?? [];
        var points = new PointCollection();
        if (closes.Count >= 2)
        {
            // A flat series would make the span zero, so it is set to 1 to avoid dividing by zero.
            // Example: closes 10, 12, 11 give lo 10, hi 12, span 2 and y values 1, 0, 0.5, with y
            // inverted so the highest close draws at the top.
            decimal lo = closes.Min(), hi = closes.Max(), span = hi - lo == 0 ? 1 : hi - lo;
            for (int i = 0; i < closes.Count; i++) points.Add(new Point(i, (double)((hi - closes[i]) / span)));
        }
        _line.Points = points;
        // The colour compares the last close with the first, not ChangePct, so the line and the
        // change text can show different colours.
        _line.Stroke = closes.Count >= 2 && closes[^1] < closes[0] ? DownInk : UpInk;
        // Hidden rather than Collapsed, so the star row keeps its space and cards in a row keep
        // the same height.
        _line.Visibility = points.Count >= 2 ? Visibility.Visible : Visibility.Hidden;

        // Pills from the previous update are dropped first so chips never pile up across repaints.
        _chips.Children.Clear();
        foreach (var chip in d.Chips ?? [])
        {
            var label = Txt(11, FontWeights.Normal);
            label.Text = chip;
            var pill = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(0, 0, 4, 4), Child = label };
            pill.SetResourceReference(Border.BorderBrushProperty, "Brush.CardBorder");
            _chips.Children.Add(pill);
        }

        var parts = new List<string>();
        // A Best of 0 or less counts as no score; with cycle off the score is left out, but the
        // listing day still shows.
        if (cycle && d.Cycle is { Best: > 0 } v) parts.Add("Cycle " + v.Best.ToString(CultureInfo.InvariantCulture) + (v.BestUp ? " ↑" : " ↓"));
        if (d.NewListingDay is { } day) parts.Add("Listed day " + day.ToString(CultureInfo.InvariantCulture));
        _cycle.Text = string.Join(" · ", parts);
        // The else branch re-attaches the muted resource, undoing a direct colour set by an
        // earlier update.
        if (cycle && d.Cycle is { Best: > 0 } cv) _cycle.Foreground = cv.BestUp ? UpInk : DownInk;
        else _cycle.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
        // The status is appended only when there is a setup name; with no name the footer's right
        // side is blank.
        _setup.Text = d.SetupName is { Length: > 0 } name ? name + (d.SetupStatus is { Length: > 0 } st ? " · " + st : "") : "";
    }

    private static TextBlock Txt(double size, FontWeight weight, bool muted = false)
    {
        var t = new TextBlock { FontSize = size, FontWeight = weight };
        t.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Brush.CardInkMuted" : "Brush.CardInk");
        return t;
    }

    private static Brush Frozen(string hex)
    {
        // Freezing makes the brush immutable, so the one static instance can be shared by all
        // cards.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
