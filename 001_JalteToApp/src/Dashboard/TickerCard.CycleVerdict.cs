/*
 * Builds the WPF visuals for the cycle and verdict sections of a ticker card, entirely in code.
 * Mini makes one bordered row per cycle with a verdict pill, a sparkline of weekly closes and the
 * summary text from CycleScore.Trio. Candles draws a candlestick canvas with a moving average, an
 * optional shaded zone, an optional dashed level and a live-price line. VerdictPanel turns the
 * shared _cycleVerdict field into a big score, a three-band dial, per-part tally bars and grouped
 * reasons. Colors all come from CycleBrush as frozen brushes, and each Mini row that has bars gets
 * a Mark up chip from MarkupButton that calls OpenCycleMarkup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using JalteTo.App.Services;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;
using JalteTo.Core.Trades;
using Velopack;

namespace JalteTo.App.Dashboard;

public partial class TickerCard : UserControl
{
    // One cycle row: title, the at-a-glance verdict pill, a sparkline of the closes,
    // and the plain-English trio.
    private FrameworkElement Mini(string title, CycleInfo? c, double w, string? extra, Brush ink, Brush muted)
    {
        var card = new Border
        {
            Background = CycleBrush("#0D1418"),
            BorderBrush = CycleBrush("#1B252D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 6, 8, 6)
        };
        var col = new StackPanel();
        card.Child = col;
        var head = new WrapPanel();
        head.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ink, Margin = new Thickness(0, 0, 8, 0) });
        // Frame is null when either the cycle or its Weeks is missing; the card then holds only
        // the title and a hint, with no pill, sparkline, Mark up chip or trio.
        var frame = c?.Weeks;
        if (frame is null)
        {
            head.Children.Add(new TextBlock { Text = "No bars yet: run Prepare → Daily once on 1.3.7", FontSize = 11, Foreground = muted });
            col.Children.Add(head);
            return card;
        }

        string bg; string fg; string label;
        // The c! is sound because a non-null frame implies a non-null cycle. AlignedUp wins over
        // AlignedDown if both are set; otherwise Reclaim and Broken trends get their own tint,
        // separate from every other trend.
        if (c!.AlignedUp) { bg = "#12321F"; fg = "#3DDC84"; }
        else if (c.AlignedDown) { bg = "#3A1A18"; fg = "#FF7A6E"; }
        else
        {
            (bg, fg) = frame.Trend is CycleTrend.Reclaim or CycleTrend.Broken
                ? ("#2A2410", "#F2C94C")
                : ("#232D35", "#C9D6E2");
        }
        // The pill text follows the same precedence as the colors, falling back to the frame's own
        // label in upper case after "WEEKLY ".
        label = c.AlignedUp ? "ALIGNED UP" : c.AlignedDown ? "ALIGNED DOWN" : "WEEKLY " + frame.Label.ToUpperInvariant();
        head.Children.Add(new Border
        {
            Background = CycleBrush(bg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 0, 6, 0),
            Child = new TextBlock { Text = label, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = CycleBrush(fg) }
        });
        // Ordinal prefix test: a title beginning with "Market" opens the "SPY" markup, any other
        // title opens "Sector".
        head.Children.Add(MarkupButton(title.StartsWith("Market", StringComparison.Ordinal) ? "SPY" : "Sector"));
        col.Children.Add(head);

        // Sparkline of the weekly closes, tinted like the pill.
        var spark = new Canvas { Width = w, Height = 44, ClipToBounds = true, Margin = new Thickness(0, 4, 0, 2) };
        var closes = frame.Bars.Select(b => (double)b.Close).ToList();
        // At least two closes are needed because x divides by Count - 1; a single close would
        // divide by zero.
        if (closes.Count > 1)
        {
            double max = closes.Max(), min = closes.Min();
            // A flat series would make the range zero; widening max by 1 draws it along the
            // bottom, since each y becomes 2 + 1/1*40 = 42.
            if (max <= min) max = min + 1;
            var line = new Polyline { Stroke = CycleBrush(fg), StrokeThickness = 1.6 };
            for (int i = 0; i < closes.Count; i++)
                line.Points.Add(new Point(i * w / (closes.Count - 1), 2 + (max - closes[i]) / (max - min) * 40));
            spark.Children.Add(line);
        }
        col.Children.Add(spark);

        // The separator is added whenever extra is non-null, so an empty extra still leaves a
        // trailing " · ".
        col.Children.Add(new TextBlock { Text = CycleScore.Trio(c) + (extra != null ? " · " + extra : ""), FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap });
        return card;
    }

    // A compact candle canvas with a simple moving average of the frame's period.
    // `zone` shades a price band; `level` draws a dashed reference line (the breakout /
    // breakdown level). Both optional.
    private Canvas Candles(JalteTo.Core.Market.CycleFrame f, double w, double h, (decimal Low, decimal High)? zone, decimal? level, bool showAvg = true)
    {
        var canvas = new Canvas { Width = w, Height = h, ClipToBounds = true, Background = Brushes.Transparent };
        var bars = f.Bars;
        // With no bars the canvas is returned blank, which also avoids Max and Min throwing on an
        // empty sequence.
        if (bars.Count == 0) return canvas;
        double hi = (double)bars.Max(b => b.High), lo = (double)bars.Min(b => b.Low);
        // Keep the live price on the canvas.
        if (LastPrice is decimal lp && lp > 0) { hi = Math.Max(hi, (double)lp); lo = Math.Min(lo, (double)lp); }
        // Guards the divide in Y when every high equals every low and no live price widened the
        // range.
        if (hi <= lo) hi = lo + 1;
        // Maps price to y with a 6-px margin top and bottom, hi at 6 and lo at h - 6. Example: h =
        // 100, hi = 110, lo = 100 puts 105 at 6 + 0.5 * 88 = 50.
        double Y(double p) => 6 + (hi - p) / (hi - lo) * (h - 12);
        // Each bar gets an equal slot of the width and is drawn at the slot's center.
        double step = w / bars.Count;
        if (zone is { } z)
        {
            // Y grows downward, so Y(Low) minus Y(High) is the band's pixel height; it is clamped
            // to at least 1 px and the rectangle is placed at the High edge.
            var r = new System.Windows.Shapes.Rectangle { Width = w, Height = Math.Max(1, Y((double)z.Low) - Y((double)z.High)),
                Fill = CycleBrush("#F2C94C"), Opacity = 0.10 };
            Canvas.SetTop(r, Y((double)z.High));
            canvas.Children.Add(r);
        }
        var upBrush = new SolidColorBrush(IntradayChart.CandleUp);
        var downBrush = new SolidColorBrush(IntradayChart.CandleDown);
        for (int i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            double x = i * step + step / 2d;
            // A bar whose close equals its open is drawn in the up color.
            var brush = b.Close >= b.Open ? upBrush : downBrush;
            canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = Y((double)b.High), Y2 = Y((double)b.Low),
                Stroke = brush, StrokeThickness = 1 });
            var body = new System.Windows.Shapes.Rectangle { Width = Math.Max(1, step * 0.64),
                Height = Math.Max(1, Math.Abs(Y((double)b.Open) - Y((double)b.Close))), Fill = brush };
            // The body is 64% of the slot wide, so shifting left by 32% centers it on the wick;
            // its top is the higher of open and close because higher prices have smaller y.
            Canvas.SetLeft(body, x - step * 0.32);
            Canvas.SetTop(body, Y((double)Math.Max(b.Open, b.Close)));
            canvas.Children.Add(body);
        }
        // The period is forced to at least 2, and the first average point sits at index period -
        // 1. Example: period 3 over 5 bars yields points at bars 2, 3 and 4, averaging closes 0–2,
        // 1–3 and 2–4; fewer bars than the period yields no points.
        int ssFast = Math.Max(2, f.AvgPeriod);
        var avg = new Polyline { Stroke = CycleBrush("#E2B84B"), StrokeThickness = ChartLargeScale };
        for (int i = ssFast - 1; i < bars.Count; i++)
        {
            decimal sum = 0;
            for (int j = i - ssFast + 1; j <= i; j++) sum += bars[j].Close;
            avg.Points.Add(new Point(i * step + step / 2d, Y((double)(sum / ssFast))));
        }
        // The average is computed either way but added only when showAvg is set and there are at
        // least two points to join.
        if (showAvg && avg.Points.Count > 1) canvas.Children.Add(avg);
        if (level is decimal lv)
        {
            // The level is not included in hi and lo, so a level outside the bar range falls
            // outside the canvas and is clipped by ClipToBounds.
            double ly = Y((double)lv);
            canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = ly, Y2 = ly,
                Stroke = CycleBrush("#2EE6C5"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } });
        }
        // Drawn last so it sits on top; it always lands inside the canvas because hi and lo were
        // widened to include the live price.
        if (LastPrice is decimal now && now > 0)
        {
            double ny = Y((double)now);
            canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = ny, Y2 = ny,
                Stroke = CycleBrush("#8B9BB0"), StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 2, 3 } });
        }
        return canvas;
    }

    // The score card for today's daily cycle check: the number huge, a three-band dial,
    // a tally bar per scored part, and every reason in plain English.
    private FrameworkElement? VerdictPanel(Brush ink, Brush muted)
    {
        // The shared field is read once into a local so the whole panel is built from one verdict.
        var v = _cycleVerdict;
        var card = new Border
        {
            Background = CycleBrush("#0F1A16"), BorderBrush = CycleBrush("#1E5A3A"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10), VerticalAlignment = VerticalAlignment.Top
        };
        var col = new StackPanel();
        card.Child = col;
        col.Children.Add(new TextBlock { Text = "TODAY", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = muted });
        // Without a verdict the card shows only the header and placeholder and keeps its default
        // border.
        if (v is null)
        {
            col.Children.Add(new TextBlock
            {
                Text = "No score yet.",
                Foreground = muted, Margin = new Thickness(0, 6, 0, 0)
            });
            return card;
        }

        // Band 1 uses the same tint as the middle dial band and band 2 the same as the last; any
        // other band value gets the third tint, which also colors the border, score and label.
        string tone = CycleVerdict.Band(v.Best) switch { 1 => "#F2C94C", 2 => "#3DDC84", _ => "#FF7A6E" };
        card.BorderBrush = CycleBrush(tone);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        head.Children.Add(new TextBlock { Text = v.Best.ToString(CultureInfo.InvariantCulture), FontSize = 34, FontWeight = FontWeights.Bold, Foreground = CycleBrush(tone), Margin = new Thickness(0, 0, 8, 0) });
        head.Children.Add(new TextBlock { Text = v.Label, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = CycleBrush(tone), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) });
        col.Children.Add(head);

        // The speedometer: red ·· yellow ·· green bands with a needle at the score.
        var dial = new Grid { Height = 16, Margin = new Thickness(0, 0, 0, 8) };
        var track = new Grid { Height = 8, VerticalAlignment = VerticalAlignment.Center };
        // Star widths 40/30/30 split the track so that, on the 0–100 scale the needle uses, the
        // bands cover 0–40, 40–70 and 70–100.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Star) });
        string[] colors = { "#FF6666", "#F2C94C", "#3DDC84" };
        for (int i = 0; i < 3; i++)
        {
            var band = new Border { Background = CycleBrush(colors[i]) };
            Grid.SetColumn(band, i);
            track.Children.Add(band);
        }
        dial.Children.Add(track);
        var needle = new Grid();
        // Star weights of Best and 100 - Best around the auto-width tick put the tick at Best
        // percent of the width, e.g. 65 gives 65* and 35*. The 0.01 floor keeps both weights
        // positive at or past the ends of the scale.
        needle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, v.Best), GridUnitType.Star) });
        needle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        needle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, 100 - v.Best), GridUnitType.Star) });
        var tick = new Border { Width = 3, Background = Brushes.White, CornerRadius = new CornerRadius(1.5) };
        Grid.SetColumn(tick, 1);
        needle.Children.Add(tick);
        dial.Children.Add(needle);
        col.Children.Add(dial);

        // One tally bar per scored part.
        foreach (var part in v.Parts)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            row.Children.Add(new TextBlock { Text = part.Name, FontSize = 11, Foreground = ink });

            // Green when earned, amber when close, RED when missing — nothing stays grey.
            double frac = part.Max <= 0 ? 0 : (double)part.Points / part.Max;
            string hex = frac >= 0.7 ? "#3DDC84" : frac >= 0.4 ? "#F2C94C" : "#FF7A6E";
            var bar = new Grid { Height = 7, VerticalAlignment = VerticalAlignment.Center };
            // Same star split as the needle: the filled column takes frac of the width and the
            // track the rest, with a 0.001 floor so neither weight drops to zero.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, frac), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1 - frac), GridUnitType.Star) });
            var fill = new Border { CornerRadius = new CornerRadius(3.5), Background = CycleBrush(hex) };
            var emptyBar = new Border { CornerRadius = new CornerRadius(3.5), Background = CycleBrush("#1B252D") };
            Grid.SetColumn(emptyBar, 1);
            bar.Children.Add(fill);
            bar.Children.Add(emptyBar);
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            var score = new TextBlock
            {
                Text = $"{part.Points}/{part.Max}", FontSize = 11, Foreground = muted,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(score, 2);
            row.Children.Add(score);
            col.Children.Add(row);
        }

        string? lastGroup = null;
        foreach (var reason in v.Reasons)
        {
            // A group header appears only when the group changes from the previous one, so reasons
            // must arrive grouped; a group that returns after another repeats its header. Reasons
            // without a group leave lastGroup untouched.
            if (!string.IsNullOrEmpty(reason.Group) && reason.Group != lastGroup)
            {
                lastGroup = reason.Group;
                col.Children.Add(new TextBlock { Text = reason.Group!.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = muted, Margin = new Thickness(0, 8, 0, 1) });
            }
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var mark = new TextBlock
            {
                Text = reason.Mark.ToString(), Width = 16, FontWeight = FontWeights.Bold,
                Foreground = CycleBrush(reason.Mark == '✓' ? "#3DDC84" : reason.Mark == '!' ? "#F2C94C" : "#FF7A6E")
            };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = reason.Title, FontSize = 12, Foreground = ink, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = reason.Detail, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(text);
            col.Children.Add(row);
        }

        string bias = v.BestUp ? "long" : "short";
        // The opposite score is the one for the direction that did not win, shown so both sides
        // are visible.
        int opposite = v.BestUp ? v.Short : v.Long;
        string gap = v.FailLevel is decimal fl
            ? $" Watch ${fl.ToString("0.00", CultureInfo.InvariantCulture)} ({(v.BestUp ? "daily higher low" : "daily lower high")}) as the line where the idea fails."
            : "";
        // Example: BestUp true, FailLevel 12.5 and Short 30 read "Fits: long setups. Watch $12.50
        // (daily higher low) as the line where the idea fails. Short setups score 30."
        var verdict = $"Fits: {bias} setups.{gap} {(v.BestUp ? "Short" : "Long")} setups score {opposite}.";
        var reading = new Border
        {
            Background = CycleBrush("#0D1418"), BorderBrush = CycleBrush("#1B252D"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock { Text = verdict, FontSize = 12, Foreground = ink, TextWrapping = TextWrapping.Wrap }
        };
        col.Children.Add(reading);
        return card;
    }

    private static System.Windows.Media.SolidColorBrush CycleBrush(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Each call makes a new brush; freezing it makes it immutable, so WPF skips change
        // tracking and the brush can be shared across elements.
        b.Freeze();
        return b;
    }

    private Border MarkupButton(string frame)
    {
        var label = new TextBlock { Text = "✎ Mark up", FontSize = 11, Foreground = CycleBrush("#C9D6E2") };
        var chip = new Border
        {
            Child = label, BorderBrush = CycleBrush("#2F4250"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(6, 0, 0, 0), Background = CycleBrush("#121C24"), Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Open this chart in its own window to draw on it and share it to #Markup"
        };
        // Marking the event handled stops the click from bubbling to parent elements; frame is
        // captured per chip, so each chip opens its own chart.
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenCycleMarkup(frame); };
        return chip;
    }
}
