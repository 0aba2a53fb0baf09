/*
 * Builds the cycle popup for one ticker card. It reads the snapshot's cycle data and turns it into
 * a bordered card with a header, a footer and, when that data exists, a two-column body. The left
 * column holds the market/sector context strip and month, week and day frame panels; the right
 * column holds the verdict panel. FramePanel draws each timeframe's trend badge, notes, candles
 * and optional volume bars, and ContextStrip lays out two mini charts. Both close buttons and the
 * Esc handler close _cyclePopup, so that popup has to exist before they are used.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    /// <summary>
    /// Builds the card content; every width below is derived from the screen work area so the card
    /// fits on small displays.
    /// </summary>
    private FrameworkElement BuildCyclePanel()
    {
        var ink = Brush("Brush.CardInk", Color.FromRgb(232, 238, 245));
        var muted = Brush("Brush.CardInkMuted", Color.FromRgb(139, 155, 176));
        var border = Brush("Brush.CardBorder", Color.FromRgb(42, 52, 64));
        var background = Brush("Brush.TickerCard", Color.FromRgb(10, 15, 18));
        Rect work = SystemParameters.WorkArea;
        // The card is at most 980 wide, or 90% of the work area when that is smaller; for example,
        // a 1000-wide work area gives 900.
        double width = Math.Min(980, work.Width * 0.9);

        var dock = new DockPanel();
        var card = new Border
        {
            Width = width,
            Margin = new Thickness(14),
            Padding = new Thickness(16, 12, 12, 10),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = border,
            Background = background,
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.45, Color = IntradayChart.ThemeUp },
            Child = dock,
            MaxHeight = work.Height * 0.9,
        };
        // PreviewKeyDown tunnels from the card down, so the Esc handler sees the key before any
        // child control inside the card can consume it.
        card.PreviewKeyDown += CycleEscape;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var closeIcon = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = muted },
            Width = 26,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Close (Esc)",
        };
        // The null-forgiving operator assumes _cyclePopup has been assigned before this card is
        // shown and clicked.
        closeIcon.Click += (_, _) => _cyclePopup!.IsOpen = false;
        DockPanel.SetDock(closeIcon, Dock.Right);
        header.Children.Add(closeIcon);

        // A missing snapshot or missing cycle data both yield null, which selects the placeholder
        // branch below.
        var info = _snap?.Cycle;
        var title = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = ink };
        title.Inlines.Add(new Run("$" + TickerName));
        // The as-of date uses the current culture's month name, so the subtitle reads like "daily
        // bars to Mar 4" in English.
        title.Inlines.Add(new Run("   Cycle" + (info == null ? "" : " · daily bars to " + info.AsOf.ToString("MMM d", CultureInfo.CurrentCulture)))
        {
            FontSize = 13,
            FontWeight = FontWeights.Normal,
            Foreground = muted,
        });
        header.Children.Add(title);

        var closeButton = new Button
        {
            Content = "✕ Close",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 12,
            Cursor = Cursors.Hand,
            Background = CycleBrush("#2A1614"),
            Foreground = CycleBrush("#FF9E9E"),
            BorderBrush = CycleBrush("#6A2E2A"),
            ToolTip = "Close (Esc)",
        };
        closeButton.Click += (_, _) => _cyclePopup!.IsOpen = false;

        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(closeButton, Dock.Left);
        footer.Children.Add(closeButton);
        footer.Children.Add(new TextBlock
        {
            Text = "Daily bars from Prepare → Daily · weekly and monthly bars built from them · gold = average · shaded = 38–62% zone · teal = daily higher / lower high · the score is a guide, not a prediction",
            FontSize = 11,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Header and footer are docked and added before the body, so the body, added last, fills
        // the remaining space between them.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(footer);

        // Without cycle data the card shows only an explanatory message between the header and
        // footer, and no grid is built.
        if (info == null)
        {
            dock.Children.Add(new TextBlock
            {
                Text = "No daily bars yet for " + TickerName + ". Run Prepare → Daily once; it saves the bars this chart and the score use (no extra requests).",
                FontSize = 13,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20),
            });
            return card;
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The right column has a fixed width of 290 for the verdict panel; the left column takes
        // the rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

        var frames = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        // Chart width is the card width minus the 290 verdict column, the 12 right margin of
        // frames, the 16+12 horizontal card padding and a further 20; for example, 980 gives 630.
        double chartWidth = width - 290 - 12 - 28 - 20;
        frames.Children.Add(ContextStrip(info, chartWidth, ink, muted));
        frames.Children.Add(FramePanel(info.Months, "Months", "2 years · monthly bars", chartWidth, null, null, ink, muted, false, null, false));

        string? volumeNote = null;
        // A volume note appears only when a ratio exists and the weekly trend is Pullback or
        // Bounce; a ratio of 0.84 on a pullback reads "pullback volume 0.8× the rally".
        if (info.PullbackVolumeRatio is decimal ratio && info.Weeks?.Trend is CycleTrend.Pullback or CycleTrend.Bounce)
        {
            bool pullback = info.Weeks!.Trend == CycleTrend.Pullback;
            volumeNote = (pullback ? "pullback" : "bounce") + " volume " + ratio.ToString("0.0", CultureInfo.InvariantCulture)
                + "× the " + (pullback ? "rally" : "decline");
        }

        (decimal, decimal)? zone = info.ZoneLow is decimal low && info.ZoneHigh is decimal high ? (low, high) : null;
        // The weekly chart gets the shaded zone only when both ZoneLow and ZoneHigh are present;
        // otherwise zone is null.
        frames.Children.Add(FramePanel(info.Weeks, "Weeks", "6 months · weekly bars", chartWidth, zone, null, ink, muted, true, volumeNote, false));

        // Any compression kind other than "NR7" is labelled as an inside day.
        string? compressionNote = info.Compression
            ? "compression: " + (info.CompressionKind == "NR7" ? "7-day narrowest range" : "inside day")
            : null;
        // The daily level line prefers HigherLow and falls back to LowerHigh; markLast outlines
        // the latest bar only when compression is flagged.
        frames.Children.Add(FramePanel(info.Days, "Days", "3 months · daily bars", chartWidth, null, info.HigherLow ?? info.LowerHigh,
            ink, muted, true, compressionNote, info.Compression));

        grid.Children.Add(frames);
        var verdict = VerdictPanel(ink, muted);
        Grid.SetColumn(verdict, 1);
        grid.Children.Add(verdict);

        // The body scrolls because the card's MaxHeight is capped at 90% of the work-area height.
        dock.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return card;
    }

    /// <summary>
    /// Draws one timeframe panel: a header row with the name, trend badge, span text, optional note
    /// and markup button, then candles and optionally volume bars.
    /// </summary>
    private FrameworkElement FramePanel(CycleFrame? f, string name, string span, double width, (decimal, decimal)? zone, decimal? level,
        Brush ink, Brush muted, bool volume = false, string? note = null, bool markLast = false)
    {
        var frame = new Border
        {
            Background = CycleBrush("#0D1418"),
            BorderBrush = CycleBrush("#1B252D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 6, 8, 4),
            Margin = new Thickness(0, 0, 0, 8),
        };
        var stack = new StackPanel();
        frame.Child = stack;

        var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        head.Children.Add(new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ink, Margin = new Thickness(0, 0, 8, 0) });

        // A null frame produces only the name and a "not enough history" notice, with no chart.
        if (f == null)
        {
            head.Children.Add(new TextBlock { Text = "Not enough history yet", FontSize = 11.5, Foreground = muted });
            stack.Children.Add(head);
            return frame;
        }

        // Pullback and Bounce share the same amber colours; any trend not listed here falls back
        // to grey.
        var (fill, text) = f.Trend switch
        {
            CycleTrend.Up => ("#12321F", "#3DDC84"),
            CycleTrend.Pullback => ("#2A2410", "#F2C94C"),
            CycleTrend.Down => ("#3A1A18", "#FF7A6E"),
            CycleTrend.Bounce => ("#2A2410", "#F2C94C"),
            _ => ("#232D35", "#C9D6E2"),
        };
        head.Children.Add(new Border
        {
            Background = CycleBrush(fill),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = f.Label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = CycleBrush(text) },
        });

        // A null or empty frame note leaves the span text on its own, with no separator.
        string? frameNote = f.Note();
        head.Children.Add(new TextBlock
        {
            Text = span + (string.IsNullOrEmpty(frameNote) ? "" : " · " + frameNote),
            FontSize = 11,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0),
        });

        if (note != null)
        {
            head.Children.Add(new Border
            {
                Background = CycleBrush("#16243A"),
                BorderBrush = CycleBrush("#2F5D8C"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 0, 6, 0),
                Child = new TextBlock { Text = note, FontSize = 10.5, Foreground = CycleBrush("#6FB0FF") },
            });
        }

        // The markup button is keyed by the frame name, such as "Weeks".
        head.Children.Add(MarkupButton(name));
        stack.Children.Add(head);

        // Charts are never narrower than 200, even when the computed column width is smaller.
        double chartWidth = Math.Max(200, width);
        var chart = Candles(f, chartWidth, 110, zone, level, true);
        // The dashed outline covers the last bar's slot; for example, 630 wide with 63 bars gives
        // a slot of 10, so the outline starts at x=620. Its height of 106 from top 2 sits inside
        // the 110-high chart.
        if (markLast && f.Bars.Count > 0)
        {
            double slot = chartWidth / f.Bars.Count;
            var marker = new Rectangle
            {
                Width = Math.Max(4, slot),
                Height = 106,
                Stroke = CycleBrush("#6FB0FF"),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
            };
            Canvas.SetLeft(marker, (f.Bars.Count - 1) * slot);
            Canvas.SetTop(marker, 2);
            chart.Children.Add(marker);
        }
        stack.Children.Add(chart);

        if (volume)
            stack.Children.Add(VolumeBars(f, chartWidth, 32));

        return frame;
    }

    /// <summary>
    /// Draws volume bars aligned to the candle slots, each scaled against the highest volume in the
    /// frame.
    /// </summary>
    private static Canvas VolumeBars(CycleFrame f, double w, double h)
    {
        var canvas = new Canvas { Width = w, Height = h, ClipToBounds = true, Margin = new Thickness(0, 2, 0, 0) };
        var bars = f.Bars;
        // With no bars, max is 0 and the method returns an empty canvas, which also avoids
        // dividing by a zero bar count or a zero max below.
        decimal max = bars.Count == 0 ? 0m : bars.Max((HistoricalDailyBar b) => b.Volume);
        if (max <= 0m)
            return canvas;

        double slot = w / bars.Count;
        var up = new SolidColorBrush(IntradayChart.CandleUp) { Opacity = 0.55 };
        var down = new SolidColorBrush(IntradayChart.CandleDown) { Opacity = 0.55 };
        for (int k = 0; k < bars.Count; k++)
        {
            var bar = bars[k];
            // Height is proportional to the frame's maximum volume within h-2; for example, with
            // h=32 a bar at half the maximum is 15 high.
            double height = (double)(bar.Volume / max) * (h - 2);
            var rect = new Rectangle
            {
                Width = Math.Max(1, slot * 0.64),
                Height = Math.Max(1, height),
                Fill = bar.Close >= bar.Open ? up : down,
            };
            // Each bar fills 64% of its slot and is offset 18% from the slot's left edge, which
            // centres it in the slot.
            Canvas.SetLeft(rect, k * slot + slot * 0.18);
            Canvas.SetTop(rect, h - height);
            canvas.Children.Add(rect);
        }

        // The dashed divider sits on the boundary just after the LegToIndex bar. It is skipped
        // when the index is negative or points at the last bar.
        if (f.LegToIndex >= 0 && f.LegToIndex < bars.Count - 1)
        {
            double x = (f.LegToIndex + 1) * slot;
            canvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = h,
                Stroke = CycleBrush("#6FB0FF"),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
            });
        }
        return canvas;
    }

    /// <summary>
    /// Lays out two mini charts side by side, market on the left and sector on the right, separated
    /// by an 8-wide gap column.
    /// </summary>
    private FrameworkElement ContextStrip(CycleInfo info, double width, Brush ink, Brush muted)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each mini chart gets half the width minus the gap, less 18, and never less than 120; for
        // example, 630 gives 293.
        double miniWidth = Math.Max(120, (width - 8) / 2 - 18);
        var market = Mini("Market · SPY", info.Market, miniWidth, null, ink, muted);
        string sectorLabel = "Sector · " + (info.SectorSymbol ?? "n/a");
        // The format always shows a sign except at zero; for example, 3.46 gives "+3.5%" and 0
        // gives "0.0%".
        string? versus = info.VsSectorPct is decimal pct
            ? TickerName + " vs " + info.SectorSymbol + ", 13 weeks: " + pct.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%"
            : null;
        var sector = Mini(sectorLabel, info.Sector, miniWidth, versus, ink, muted);
        // Only the sector is placed explicitly; the market chart stays in the default column 0.
        Grid.SetColumn(sector, 2);
        grid.Children.Add(market);
        grid.Children.Add(sector);
        return grid;
    }
}
