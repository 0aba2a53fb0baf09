/*
 * Shows a WPF card of stream hits, newest first, split into pages of Rows tiles, with a header, a
 * pulsing ON AIR marker and a footer holding the hit count and page dots. Update stores the
 * caller's list and compares keys against every key seen before. After the first call, a new hit
 * jumps to page 0, restarts the page timer and sets a glow key, which the next tile build uses and
 * then clears. A background DispatcherTimer runs while the card is loaded and moves to the next
 * page every 8 seconds. Draw rebuilds the tiles, row height, count text and dots, and Update skips
 * it when its fingerprint string is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard
{
    // Live entry scanner: up to {Rows} rows of HITs at reading size, newest first, round-robin
    // paginated so everything that hit today gets seen. Whole-HIT pages with a rotating
    // FADE; it runs 24/7 ON AIR.
    public sealed class StreamHitsPanel : Border
    {
        private static readonly TimeSpan PageTime = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Frozen so this one static brush cannot be changed and can be shared by every panel.
        /// </summary>
        private static readonly Brush OnAirBrush = Frozen(Color.FromRgb(255, 77, 94));
        /// <summary>
        /// Draw replaces this whenever the measured first tile is taller than 30 and differs by
        /// more than half a pixel; the tile stack's MinHeight is kept at Rows times this value.
        /// </summary>
        private double _tileH = 56;      // one settled row height for the whole deck; locks on the first full-size tile
        private int _rows = 3;
        /// <summary>
        /// Clamped to 3 or 4, so 10 becomes 4 and 2 becomes 3. A real change resets to page 0,
        /// clears the fingerprint so the next Update redraws, and redraws now without animation.
        /// </summary>
        public int Rows { get => _rows; set { var v = Math.Clamp(value, 3, 4); if (v == _rows) return; _rows = v; _tiles.MinHeight = _rows * _tileH; _page = 0; _print = ""; Draw(false); } }
        private readonly string _iconId;
        private readonly TextBlock _sub, _count;
        private readonly StackPanel _air, _tiles, _dots;
        /// <summary>
        /// The interval is also the page time that Update restarts when a new hit arrives.
        /// </summary>
        private readonly DispatcherTimer _pager = new(DispatcherPriority.Background) { Interval = PageTime };
        /// <summary>
        /// Holds every key ever passed to Update and is never cleared; a key outside it marks a new
        /// hit.
        /// </summary>
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private IReadOnlyList<StreamHit> _hits = Array.Empty<StreamHit>();
        /// <summary>
        /// _primed stays false until the first Update, so the first batch is not treated as new.
        /// </summary>
        private bool _prices = true, _primed;
        private int _page;
        /// <summary>
        /// Key of the newest unseen hit; Tile flashes the tile with this key and then resets it to
        /// null.
        /// </summary>
        private string? _glowKey;
        /// <summary>
        /// Fingerprint of the last drawn state; an empty string never matches, so the next Update
        /// redraws.
        /// </summary>
        private string _print = "";

        /// <summary>
        /// iconId picks the WidgetIcon.{iconId}.* theme resources, and iconPath is geometry path
        /// markup for the chip glyph.
        /// </summary>
        public StreamHitsPanel(string title, string iconId, string iconPath)
        {
            _iconId = iconId;
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1.5);
            SetResourceReference(BackgroundProperty, "Brush.TickerCard");
            SetResourceReference(BorderBrushProperty, "Flow.CardLine");
            ClipToBounds = true;

            var chip = new Border
            {
                Width = 34, Height = 32, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
            };
            chip.SetResourceReference(BackgroundProperty, $"WidgetIcon.{iconId}.Fill");
            chip.SetResourceReference(BorderBrushProperty, $"WidgetIcon.{iconId}.Line");
            var glyph = new System.Windows.Shapes.Path { Width = 18, Height = 18, Stretch = Stretch.Uniform, StrokeThickness = 1.7, StrokeLineJoin = PenLineJoin.Round, Data = Geometry.Parse(iconPath) };
            glyph.SetResourceReference(Shape.StrokeProperty, $"WidgetIcon.{iconId}.Glyph");
            chip.Child = glyph;

            var heading = new TextBlock { FontSize = 21, FontWeight = FontWeights.Bold };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "SetupHdr.Ink");
            heading.Inlines.Add(new Run(title.ToUpperInvariant()));
            var hitsRun = new Run(" - HITS");
            hitsRun.SetResourceReference(TextElement.ForegroundProperty, "SetupHdr.Accent");
            heading.Inlines.Add(hitsRun);
            _sub = new TextBlock { FontSize = 11, Margin = new Thickness(0, 3, 0, 0) };
            _sub.SetResourceReference(TextBlock.ForegroundProperty, "SetupHdr.Muted");
            _air = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var titleStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { heading, _sub } };
            var bug = new Ellipse { Width = 9, Height = 9, Fill = OnAirBrush, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            // Pulses the dot's opacity from 1 to 0.3 over 0.8 s and back, forever.
            bug.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.3, System.TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            _air.Children.Add(bug);
            _air.Children.Add(new TextBlock { Text = "ON AIR", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = OnAirBrush, VerticalAlignment = VerticalAlignment.Center });
            var dockP = new DockPanel
            {
                LastChildFill = false, Margin = new Thickness(12, 10, 12, 9),
            };
            // _air is added first and docked right; chip and titleStack dock left in order, and
            // LastChildFill is false so the title does not stretch.
            DockPanel.SetDock(_air, Dock.Right);
            dockP.Children.Add(_air);
            dockP.Children.Add(chip);
            dockP.Children.Add(titleStack);
            var head = new Border { Child = dockP, BorderThickness = new Thickness(0, 0, 0, 1) };
            head.SetResourceReference(BackgroundProperty, "SetupHdr.Back");
            head.SetResourceReference(BorderBrushProperty, "Flow.CardLine");

            _dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            _count = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            var footPanel = new DockPanel { LastChildFill = true, Margin = new Thickness(12, 7, 12, 8) };
            DockPanel.SetDock(_dots, Dock.Right);
            footPanel.Children.Add(_dots);
            _count.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
            footPanel.Children.Add(_count);
            var foot = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = footPanel };
            foot.SetResourceReference(BorderBrushProperty, "Flow.CardLine");

            // For example, 3 rows × 56 gives 168, so a short last page keeps the card the same
            // height.
            _tiles = new StackPanel { Margin = new Thickness(8, 6, 8, 3), MinHeight = _rows * _tileH };
            // Top alignment lets the card size to its content instead of stretching to the parent.
            VerticalAlignment = VerticalAlignment.Top;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // head has no row set, so it stays in row 0.
            Grid.SetRow(_tiles, 1);
            Grid.SetRow(foot, 2);
            grid.Children.Add(head);
            grid.Children.Add(_tiles);
            grid.Children.Add(foot);
            Child = grid;
            _pager.Tick += (_, _) => NextPage();
            // The timer runs only while the panel is in the visual tree.
            Loaded += (_, _) => _pager.Start();
            Unloaded += (_, _) => _pager.Stop();
        }

        public void Update(IReadOnlyList<StreamHit> newestFirst, bool prices, bool onAir, string dateText)
        {
            _sub.Text = dateText;
            _air.Visibility = onAir ? Visibility.Visible : Visibility.Collapsed;
            // Finds the newest hit whose key is unseen, before this batch's keys are recorded
            // below.
            var fresh = newestFirst.FirstOrDefault(h => !_seen.Contains(h.Key));
            foreach (var h in newestFirst) _seen.Add(h.Key);
            // Restarting the timer gives the new page 0 a full 8 seconds before it turns.
            if (fresh != null && _primed) { _page = 0; _glowKey = fresh.Key; _pager.Stop(); _pager.Start(); }
            _primed = true;
            _hits = newestFirst;
            _prices = prices;
            // Covers only the first Rows × 8 hits, e.g. 24 with 3 rows, and only each hit's key
            // and move. Changes outside that (or to other fields) do not redraw on their own.
            var print = prices + "|" + _page + "|" + string.Join(",", newestFirst.Take(Rows * 8).Select(h => h.Key + ":" + h.MovePct));
            // A pending glow key forces a redraw even when the fingerprint matches.
            if (print == _print && _glowKey == null) return;
            _print = print;
            Draw(false);
        }

        private void NextPage()
        {
            var pages = Pages;
            // With a single page there is nothing to rotate, so nothing is redrawn.
            if (pages <= 1) return;
            // Wraps around; with 3 pages the order is 0, 1, 2, 0.
            _page = (_page + 1) % pages;
            _print = "";                 // force a redraw, with the drift
            Draw(true);
        }

        /// <summary>
        /// Ceiling division, at least 1: 7 hits with 3 rows gives 3 pages, and 0 hits gives 1.
        /// </summary>
        private int Pages => Math.Max(1, (int)Math.Ceiling(_hits.Count / (double)Rows));

        private void Draw(bool animate)
        {
            var pages = Pages;
            // Pulls the page back when the list shrinks: page 2 with 4 hits and 3 rows (2 pages)
            // becomes page 1.
            _page = Math.Min(_page, pages - 1);
            _tiles.Children.Clear();
            // With no hits, only the placeholder is added; the loop below adds nothing.
            if (_hits.Count == 0)
            {
                var empty = new TextBlock { Text = "No HITs yet today", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
                _tiles.Children.Add(empty);
            }
            // Page 1 with 3 rows shows hits 3 to 5 of the list.
            foreach (var h in _hits.Skip(_page * Rows).Take(Rows))
                _tiles.Children.Add(Tile(h));
            // Lock the row height to the tile AFTER it has settled (bold ticker lands a layout pass after that
            // tile's first measure): measure the first (tallest) tile now and use its real height, so the shell
            // is one size on every page and today, re-measured at the page width so it can't clip.
            if (_tiles.Children.Count > 0 && _tiles.Children[0] is Border firstTile)
            {
                // 16 matches the tiles' 8-pixel left and right margins; before layout gives a
                // usable width, 400 is used.
                firstTile.Measure(new System.Windows.Size(ActualWidth > 40 ? ActualWidth - 16 : 400, double.PositiveInfinity));
                var th = firstTile.DesiredSize.Height;
                if (th > 30 && Math.Abs(th - _tileH) > 0.5) { _tileH = th; _tiles.MinHeight = _rows * _tileH; }
            }
            // For example "TODAY · 1 HIT", or "TODAY · 7 HITS · newest first" when there is more
            // than one page.
            _count.Text = "TODAY · " + _hits.Count.ToString(CultureInfo.InvariantCulture) + " HIT" + (_hits.Count == 1 ? "" : "S")
                + (pages > 1 ? " · newest first" : "");
            _dots.Children.Clear();
            // One dot per page, shown only when there are several pages; the current page gets the
            // accent brush.
            if (pages > 1)
                for (var i = 0; i < pages; i++)
                {
                    var dot = new Border { Width = 18, Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(5, 0, 0, 0) };
                    dot.SetResourceReference(BackgroundProperty, i == _page ? "SetupHdr.Accent" : "Flow.CardLine");
                    _dots.Children.Add(dot);
                }
            if (animate)
            {
                // Fades the new page in while a fresh transform slides it up 14 pixels over 450 ms
                // with an ease-out.
                _tiles.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(450)));
                var rise = new TranslateTransform(0, 14);
                _tiles.RenderTransform = rise;
                rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, System.TimeSpan.FromMilliseconds(450)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        /// <summary>
        /// Builds one hit row: a tinted arrow box on the left, the move and optional hit time on
        /// the right, and ticker, setup and details filling the middle.
        /// </summary>
        private FrameworkElement Tile(StreamHit h)
        {
            var style = SetupWidgetStyle.Current;
            // Colours come from the current widget style, with fixed hex fallbacks.
            var hit = Parse(style.HitColor, "#3DDC84");
            var miss = Parse(style.MissColor, "#FF9E9E");
            // Uses Dir when it is nonzero, or else the sign of MovePct, with null counted as 0 and
            // so up. The colour below follows MovePct only, so a down arrow can show in the hit
            // colour.
            var dir = h.Dir != 0 ? h.Dir : (h.MovePct ?? 0) >= 0 ? 1 : -1;
            var color = (h.MovePct ?? 0) >= 0 ? hit : miss;

            var arrow = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(42, color.R, color.G, color.B)) };
            arrow.Child = new TextBlock { Text = dir > 0 ? "▲" : "▼", FontSize = 15, Foreground = new SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var ticker = new TextBlock { Text = h.Ticker, FontSize = 19, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Bottom };
            ticker.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
            var setup = new TextBlock { Text = h.Setup, FontSize = 12.5, Margin = new Thickness(7, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom, TextTrimming = TextTrimming.CharacterEllipsis };
            setup.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
            var nameRow = new DockPanel { LastChildFill = true };
            nameRow.Children.Add(ticker);
            nameRow.Children.Add(setup);
            // Joins When and, if prices are on and Price is set, a price such as "$1,234.50" or
            // "$12.30". Empty parts are dropped, so no stray separator is left.
            var sub = new TextBlock { Text = string.Join(" · ", new[] { h.When, _prices && h.Price is { } p ? "$" + p.ToString(p >= 1000 ? "#,0.00" : "0.00", CultureInfo.InvariantCulture) : "" }.Where(x => x.Length > 0)), FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { nameRow, sub } };

            // 1.5 gives "+1.50%", -0.25 gives "-0.25%", and null gives an em dash.
            var move = h.MovePct is { } m ? (m >= 0 ? "+" : "") + m.ToString("0.00", CultureInfo.InvariantCulture) + "%" : "—";
            var hitBrush = new SolidColorBrush(color);
            var time = new TextBlock { Text = h.HitTime, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = hitBrush, Margin = new Thickness(0, 0, 10, 0) };
            var moveText = new TextBlock { Text = move, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = hitBrush };
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // The hit time is shown only when it is not empty.
            if (h.HitTime.Length > 0) right.Children.Add(time);
            right.Children.Add(moveText);

            // arrow docks left and right docks right, and info, added last, fills what remains.
            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(arrow, Dock.Left);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(arrow);
            row.Children.Add(right);
            row.Children.Add(info);
            var tile = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 7), Child = row };
            tile.SetResourceReference(BackgroundProperty, "Brush.IconSlot");
            tile.SetResourceReference(BorderBrushProperty, "Flow.CardLine");
            // Only the first tile built with the glow key flashes, because the key is cleared
            // right away.
            if (h.Key == _glowKey)
            {
                _glowKey = null;
                // A new brush is made from the accent colour, so the fade runs on a brush owned by
                // this tile; the hit colour is used if the resource is missing or not a
                // SolidColorBrush.
                var flash = TryFindResource("SetupHdr.Accent") as SolidColorBrush is { } accent
                    ? new SolidColorBrush(accent.Color) : new SolidColorBrush(hit);
                tile.BorderBrush = flash;
                tile.BorderThickness = new Thickness(2);
                // Fades the border from full to a quarter opacity over 2.4 s.
                flash.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(1, 0.25, System.TimeSpan.FromSeconds(2.4)));
            }
            return tile;
        }

        // #RGB / #RRGGBB / #AARRGGBB, with fallback — never throws.
        private static Color Parse(string hex, string fallback)
        {
            // Tries the style value first, then the fallback, and skips blank entries. Only format
            // and not-supported errors are caught, and if both candidates fail the result is
            // white.
            foreach (var candidate in new[] { hex, fallback })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try { return (Color)ColorConverter.ConvertFromString(candidate.Trim()); }
                catch (Exception ex) when (ex is FormatException or NotSupportedException) { }
            }
            return Colors.White;
        }

        /// <summary>
        /// Makes a frozen solid brush for static sharing.
        /// </summary>
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    }
}
