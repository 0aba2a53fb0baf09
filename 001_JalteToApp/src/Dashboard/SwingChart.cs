using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The Swing Watch picture: 4-hour candles from the day before the swing formed to its
/// resolution (or now), with the committed L1/L2/L3 marks, entry, target, and fail laid on
/// the same axis. Pure WPF, like <see cref="ConvergenceChart"/>. Colours come from the
/// operator's setup widget style.
/// </summary>
public static class SwingChart
{
    public const double W = 340, H = 150;
    private const double Left = 6, Right = 8, Top = 16, Bottom = 18;

    private static readonly TimeZoneInfo Eastern = FindEastern();

    private static TimeZoneInfo FindEastern()
    {
        // This is the Windows zone id. Where it is missing or invalid, card days are grouped in
        // local time.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        { return TimeZoneInfo.Local; } // no-ET machine: card days then read in local time
    }

    // ── slim one-line states (chips, the log's active strip) ───────────────

    /// <summary>A price the way it reads in conversation: thousands grouped to whole
    /// dollars, a dollar to the cent, fractions to fit — $1,179, $1.18, $0.0620,
    /// $0.0000012.</summary>
    public static string Money(decimal? v)
    {
        if (v is not { } value) return "—";
        decimal a = Math.Abs(value);
        // Tiers: 1179.4 → "1,179", 1.184 → "1.18", 0.062 → "0.0620". Sub-cent values use 8 places
        // with trailing zeros trimmed, so 0.0000012 → "0.0000012".
        string r = a >= 1000 ? a.ToString("#,##0", CultureInfo.InvariantCulture)
                 : a >= 1   ? a.ToString("#,##0.00", CultureInfo.InvariantCulture)
                 : a >= 0.01m ? a.ToString("0.0000", CultureInfo.InvariantCulture)
                 : a.ToString("0.00000000", CultureInfo.InvariantCulture).TrimEnd('0');
        // Negative values use U+2212 rather than a hyphen, matching Pct.
        return (value < 0 ? "−$" : "$") + r;
    }

    /// <summary>Signed percent with a real minus sign: +91.2% / −5.0%.</summary>
    public static string Pct(decimal? v)
    {
        if (v is not { } value) return "—";
        return (value >= 0 ? "+" : "−") + Math.Abs(value).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>When, in the operator's own clock: Thu 3:00 PM.</summary>
    public static string When(DateTimeOffset? t)
        => t is { } at ? at.ToLocalTime().ToString("ddd h:mm tt", CultureInfo.InvariantCulture) : "—";

    /// <summary>The build's origin — the formation point, else the first level met, else
    /// the move that opened the entry phase — pulled back one day so the chart opens on
    /// the day before it formed.</summary>
    public static DateTimeOffset? StartOf(SwingRun r)
    {
        DateTimeOffset? start = r.L1At
            ?? (r.Marks.Count > 0 ? (DateTimeOffset?)r.Marks[0].At : null)
            ?? r.EntryAt;
        // The chart starts one day before the origin, so the day leading into the formation is
        // visible.
        return start?.AddDays(-1);
    }

    /// <summary>An open swing's chart ends now; a resolved one runs 8 hours past its
    /// result, but never past now.</summary>
    public static DateTimeOffset EndOf(SwingRun r, DateTimeOffset now)
    {
        if (r.ResultAt is { } end && !r.IsOpen)
        {
            var holdEnd = end.AddHours(8);
            // The 8-hour tail after the result is capped at now, so the window never reaches into
            // the future.
            return holdEnd < now ? holdEnd : now;
        }
        return now;
    }

    /// <summary>The number inside a committed mark (L1/L2/L3).</summary>
    public static int LevelNumber(string level)
        => level.StartsWith("L3", StringComparison.OrdinalIgnoreCase) ? 3
         : level.StartsWith("L2", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    private static SolidColorBrush Hex(string hex, string fallback, byte? alpha = null)
    {
        MediaColor color;
        try { color = (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(
            string.IsNullOrWhiteSpace(hex) ? fallback : hex); }
        catch (FormatException) { color = (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(fallback); }
        // When alpha is given, it replaces the colour's own alpha.
        if (alpha is { } a) color = MediaColor.FromArgb(a, color.R, color.G, color.B);
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot change and can be shared between the chart's elements.
        brush.Freeze();
        return brush;
    }

    public static FrameworkElement Build(
        SwingRun r, SwingSeries series,
        SetupWidgetStyle style, MediaBrush ink, MediaBrush muted, DateTimeOffset now)
        => Build(r, series, style, ink, muted, now, W, H, ruler: false, card: false);

    /// <summary>
    /// Builds a swing chart at any size. <paramref name="ruler"/> adds per-day vertical gridlines;
    /// <paramref name="card"/> selects the detail-card treatment — days in Eastern time, an
    /// outcome tint from the entry bar to the resolution bar, a right-hand column of level
    /// labels, a "fail was" label plus a dotted trail line when the fail moved, 16px level
    /// marks below their bar's low, and a ring plus outcome cue on the resolution mark.
    /// </summary>
    public static FrameworkElement Build(
        SwingRun r, SwingSeries series,
        SetupWidgetStyle style, MediaBrush ink, MediaBrush muted, DateTimeOffset now,
        double width, double height, bool ruler, bool card)
    {
        // The size is held to at least 120×80, so the slot and plot heights stay positive.
        double w = Math.Max(120, width), h = Math.Max(80, height);
        double right = card ? 98 : Right;
        double top = card ? 12 : Top;
        double bottom = ruler || card ? 20 : Bottom;
        double labelSize = card ? 10.5 : 9;

        var canvas = new Canvas { Width = w, Height = h, Background = MediaBrushes.Transparent, ClipToBounds = true };
        var up = Hex(style.MoveUpColor, "#3DDC84");
        var down = Hex(style.MoveDownColor, "#FF6666");
        var build = style.SwingLevelsUseConvergence ? Hex(style.ConvMetFont, "#3DDC84") : Hex(style.SwingBuild, "#7B6CF6");
        var target = Hex(style.SwingStripTarget, "#8F8FFF");
        var fail = Hex(style.SwingStripFail, "#F0A860");
        var violet = Hex("#C9A6FF", "#C9A6FF");

        // Without an origin there is no window, so only a note is drawn.
        if (StartOf(r) is not { } windowStart) { Note(canvas, "No levels met yet.", muted); return canvas; }
        var windowEnd = EndOf(r, now);
        var bars = new List<OhlcBar>();
        if (series != null)
            foreach (var day in series.H4)
                if (day.Time >= windowStart && day.Time <= windowEnd && day.Close > 0) bars.Add(day);
        // At least two bars are required, otherwise only a note is drawn.
        if (bars.Count < 2) { Note(canvas, "No 4-hour bars cached for " + r.Symbol + " yet. They load with the next swing check.", muted); return canvas; }

        // Value range: every bar's wick plus the standing levels, padded a little.
        var values = new List<decimal>();
        // A missing high or low counts as the close, so a zero never stretches the range.
        foreach (var day in bars) { values.Add(day.High > 0 ? day.High : day.Close); values.Add(day.Low > 0 ? day.Low : day.Close); }
        // The card also fits the starting fail into the range, since it draws its line there.
        foreach (var level in new[] { r.Entry, r.Target, r.Fail, card ? r.FailStart : null })
            if (level is { } l0 && l0 > 0) values.Add(l0);
        decimal lo = values.Min(), hi = values.Max();
        // Padding is 6% of the range, but never less than 0.1% of the high. With lo 100 and hi 110
        // the pad is 0.6, giving 99.4 to 110.6. With every value at 50 the range is zero, so the
        // pad falls back to 0.05.
        decimal pad = Math.Max((hi - lo) * 0.06m, hi * 0.001m);
        lo -= pad; hi += pad;
        // This keeps the divisor in Y positive, so the scale can never divide by zero.
        if (hi <= lo) hi = lo + 1;

        // Each bar gets an equal slot, and X is the slot's centre.
        double slot = (w - Left - right) / bars.Count;
        double X(int day) => Left + slot * (day + 0.5);
        // Y is inverted: the top margin is hi and the bottom margin is lo.
        double Y(decimal def) => top + (double)((hi - def) / (hi - lo)) * (h - top - bottom);

        // Returns the index of the last bar whose time is at or before the given time. When every
        // bar is later, it returns 0, so marks and results before the window land on the first
        // bar.
        int IndexAt(DateTimeOffset at)
        {
            int index = 0;
            for (int j = 0; j < bars.Count; j++)
                if (bars[j].Time <= at) index = j;
            return index;
        }
        DateTime DayOf(DateTimeOffset t) => card ? TimeZoneInfo.ConvertTime(t, Eastern).Date : t.ToLocalTime().Date;
        decimal? entry;
        // This gives the percent move from entry to a price, for example target 110 over entry 100
        // is +10. It yields null until entry is set.
        decimal? PctOf(decimal? end) => entry is { } env && end is { } err
            ? (err / env - 1m) * 100m : null;

        // Day rulers first, so the tint and candles draw over them.
        double lastDayX = double.MinValue;
        DateTime? previousDay = null;
        for (int i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            var day = DayOf(bar.Time);
            if (previousDay != day)
            {
                bool firstDay = previousDay == null;
                previousDay = day;
                if (ruler && !firstDay)
                {
                    // The ruler sits on the left edge of the slot of the day's first bar. The
                    // first day gets none because it begins at the chart edge.
                    double lx = X(i) - slot / 2;
                    canvas.Children.Add(new Line { X1 = lx, X2 = lx, Y1 = top, Y2 = h - bottom, Stroke = muted, StrokeThickness = 1, Opacity = 0.22 });
                }
                // A day label is skipped when it would sit within 34px (card) or 30px (compact) of
                // the last one drawn, so narrow charts do not crowd their day names.
                if (X(i) - lastDayX >= (card ? 34 : 30))
                {
                    Label(canvas, day.ToString("ddd", CultureInfo.InvariantCulture), X(i) - (card ? 6 : 8), h - (card ? 16 : 13), muted, labelSize);
                    lastDayX = X(i);
                }
            }
        }

        // Entry must be assigned before any PctOf call. Only a positive entry counts, so PctOf
        // never divides by zero and a zero entry draws no line.
        entry = r.Entry is > 0 ? r.Entry : null;

        // The run's time extent on the axis: entry bar to the resolution bar, or to the last
        // close while open.
        int end = r.IsOpen ? bars.Count - 1 : r.ResultAt is { } resolved ? IndexAt(resolved) : bars.Count - 1;
        // A value of −1 means no entry time. The wash is then skipped and the trail line starts at
        // Left.
        int start = r.EntryAt is { } enteredAt ? IndexAt(enteredAt) : -1;

        // Outcome wash: a tint across the run's window in the run's colour — one
        // hue under everything, so the build reads up or down before a pixel of candle.
        var outcome = r.Status == SwingStatus.SlotHit ? up : r.Status == SwingStatus.Miss ? down : r.Status == SwingStatus.Expired ? violet : ink;
        // The wash spans whole slots from the entry bar to the end bar. It is drawn before the
        // candles so it stays underneath them.
        if (card && start >= 0 && end >= start)
        {
            var wash = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(2, (end - start + 1) * slot),
                Height = Math.Max(1, h - top - bottom),
                Fill = outcome,
                Opacity = 0.08,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(wash, X(start) - slot / 2);
            Canvas.SetTop(wash, top);
            canvas.Children.Add(wash);
        }

        // The standing levels: on the card the fail line sits where the fail started, when known.
        var levels = new List<(double Y, string Text, MediaBrush Brush)>();
        // On the card, a positive FailStart replaces the live fail for the dashed line.
        var shownFail = card && r.FailStart is > 0 ? r.FailStart : r.Fail;
        if (r.Target is { } targetPrice)
        {
            HLine(canvas, Y(targetPrice), target, dashed: true, right: right, thickness: card ? 1.2 : 1);
            if (card) levels.Add((Y(targetPrice), "target " + Money(targetPrice), target));
            else Label(canvas, "target " + Money(targetPrice) + (entry is { } ? " (" + Pct(PctOf(targetPrice)) + ")" : ""), Left + 2, Y(targetPrice) - 12, target, labelSize);
        }
        if (shownFail is { } failPrice)
        {
            HLine(canvas, Y(failPrice), fail, dashed: true, right: right, thickness: card ? 1.2 : 1);
            // When the live fail differs from this line, the card labels it as the old fail.
            if (card)
                levels.Add((Y(failPrice), (r.Fail is { } f && f != failPrice ? "fail was " : "fail ") + Money(failPrice), fail));
            else Label(canvas, "fail " + Money(failPrice) + (entry is { } ? " (" + Pct(PctOf(failPrice)) + ")" : ""), Left + 2, Y(failPrice) + 1, fail, labelSize);
        }
        // A moved fail: a dotted line at the live fail across the run's window.
        if (card && r.Fail is { } trail && r.FailStart is { } failStart && trail != failStart && trail > 0)
        {
            double fromX = start >= 0 ? X(start) : Left;
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = fromX, X2 = X(end), Y1 = Y(trail), Y2 = Y(trail), Stroke = fail, StrokeThickness = 1.2, StrokeDashArray = new System.Windows.Media.DoubleCollection { 1.5, 2.5 } });
            levels.Add((Y(trail), "trail " + Money(trail), fail));
        }
        if (entry is { } entryPrice)
        {
            HLine(canvas, Y(entryPrice), card ? ink : muted, dashed: false, opacity: card ? 0.75 : 0.6, right: right, thickness: card ? 1.2 : 1);
            if (card)
                levels.Add((Y(entryPrice), "entry " + Money(entryPrice), ink));
            else
            {
                string text = "entry " + Money(entryPrice);
                // The label width is estimated at 0.56 × the font size per character,
                // right-aligned against the plot edge.
                Label(canvas, text, w - right - text.Length * labelSize * 0.56 - 2, Y(entryPrice) - 12, muted, labelSize);
            }
        }
        if (levels.Count > 0)
        {
            var lastY = double.MinValue;
            foreach (var level in levels.OrderBy(x => x.Y))
            {
                // Labels are placed top to bottom, each centred 7px above its line but kept at
                // least 13px below the previous one, so close levels push down instead of
                // overlapping. Lines at y 50, 54 and 90 get labels at 43, 56 and 83.
                double ly = Math.Max(level.Y - 7, lastY + 13);
                Label(canvas, level.Text, w - right + 6, ly, level.Brush, labelSize, bold: true);
                lastY = ly;
            }
        }

        // The bars themselves.
        double body = Math.Max(card ? 2 : 1.5, slot * 0.6);
        for (int i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            // Missing open, high or low fall back to the close or the body ends, so every bar
            // still draws.
            decimal open = bar.Open > 0 ? bar.Open : bar.Close;
            decimal high = bar.High > 0 ? bar.High : Math.Max(open, bar.Close);
            decimal low = bar.Low > 0 ? bar.Low : Math.Min(open, bar.Close);
            var brush = bar.Close >= open ? up : down;
            canvas.Children.Add(new Line { X1 = X(i), X2 = X(i), Y1 = Y(high), Y2 = Y(low), Stroke = brush, StrokeThickness = 1 });
            double bodyTop = Y(Math.Max(open, bar.Close)), bodyBottom = Y(Math.Min(open, bar.Close));
            // Doji bodies still get 1px of height.
            var rect = new System.Windows.Shapes.Rectangle { Width = body, Height = Math.Max(1, bodyBottom - bodyTop), Fill = brush };
            Canvas.SetLeft(rect, X(i) - body / 2); Canvas.SetTop(rect, bodyTop);
            canvas.Children.Add(rect);
        }

        // The committed marks: a numbered circle on its bar, stacked when a bar holds
        // more than one. Compact marks sit at their own price; card marks are 16px and
        // sit below their bar's low.
        var markColor = ConvergenceChart.TextOn(build);
        var stacks = new Dictionary<int, int>();
        double box = card ? 16 : 14;
        foreach (var mark in r.Marks)
        {
            int index = IndexAt(mark.At);
            // A mark without a positive price uses its bar's close.
            decimal markPrice = mark.Price > 0 ? mark.Price : bars[index].Close;
            // The first mark on a bar gets stack 0. Each later mark on the same bar shifts one
            // step further.
            int stack; stacks.TryGetValue(index, out stack); stacks[index] = stack + 1;
            var markBox = new Grid
            {
                Width = box,
                Height = box,
                ToolTip = mark.Level + " · " + When(mark.At) + (mark.Met.Count > 0 ? " · " + string.Join(", ", mark.Met) : ""),
            };
            markBox.Children.Add(new Ellipse { Fill = build });
            markBox.Children.Add(new TextBlock { Text = LevelNumber(mark.Level).ToString(CultureInfo.InvariantCulture), FontSize = card ? 10 : 9, FontWeight = FontWeights.Bold, Foreground = markColor, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // Marks are clamped horizontally so edge bars keep the whole circle on the canvas.
            Canvas.SetLeft(markBox, Math.Clamp(X(index) - box / 2, 0, w - box));
            if (card) // below the bar's low
                Canvas.SetTop(markBox, Math.Clamp(Y(bars[index].Low > 0 ? bars[index].Low : bars[index].Close) + 5 + stack * (box + 2), 0, h - bottom - box));
            else
                Canvas.SetTop(markBox, Math.Clamp(Y(markPrice) - 7 - stack * 15, 0, h - box));
            canvas.Children.Add(markBox);
        }

        // The engine's terminal verdict, in the outcome colour; the cue letters match the slot strip vocabulary.
        var marked = bars[bars.Count - 1];
        if (r.IsOpen)
            Dot(canvas, X(bars.Count - 1), Y(r.Last is > 0 ? r.Last.Value : marked.Close), ink, card ? 3.5 : 3);
        else if (r.ResultAt is { } resolvedAt && entry is { } entryLevel && r.MovePct is { } move)
        {
            // The resolution price is rebuilt from entry and MovePct. An entry of 100 with a move
            // of −5 gives 95, which is where the ring or dot goes.
            decimal price = entryLevel * (1m + move / 100m);
            int on = IndexAt(resolvedAt);
            if (card)
            {
                canvas.Children.Add(new Ellipse { Width = 12, Height = 12, Stroke = outcome, StrokeThickness = 2, Fill = MediaBrushes.Transparent });
                // The last child is the ring that was just added.
                Canvas.SetLeft(canvas.Children[canvas.Children.Count - 1], X(on) - 6);
                Canvas.SetTop(canvas.Children[canvas.Children.Count - 1], Y(price) - 6);
                var cue = r.Status == SwingStatus.SlotHit ? "HIT" : r.Status == SwingStatus.Miss ? "MISS" : r.Status == SwingStatus.Expired ? "EXP" : "";
                // The cue is centred at about 3.6px per character, 22px above the result price.
                if (cue.Length > 0) Label(canvas, cue, X(on) - cue.Length * 3.6, Y(price) - 22, outcome, 10, bold: true);
            }
            else Dot(canvas, X(on), Y(price), outcome, 4);
        }
        return canvas;
    }

    private static void Note(Canvas canvas, string text, MediaBrush muted)
        => canvas.Children.Add(new TextBlock { Text = text, Width = canvas.Width - 20, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = muted, Margin = new Thickness(10, canvas.Height / 2 - Top, 0, 0) });

    private static void Label(Canvas canvas, string text, double x, double y, MediaBrush brush, double size, bool bold = false)
    {
        var tb = new TextBlock { Text = text, FontSize = size, Foreground = brush, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        Canvas.SetLeft(tb, Math.Max(0, x));
        // The label is clamped vertically so text near the edges stays inside the canvas.
        Canvas.SetTop(tb, Math.Clamp(y, 0, Math.Max(0, canvas.Height - size - 4)));
        canvas.Children.Add(tb);
    }

    private static void HLine(Canvas canvas, double y, MediaBrush brush, bool dashed, double opacity = 1, double right = Right, double thickness = 1)
    {
        var line = new Line { X1 = Left, X2 = canvas.Width - right, Y1 = y, Y2 = y, Stroke = brush, StrokeThickness = thickness, Opacity = opacity };
        if (dashed) line.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
        canvas.Children.Add(line);
    }

    private static void Dot(Canvas canvas, double x, double y, MediaBrush brush, double radius)
    {
        var dot = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = brush };
        Canvas.SetLeft(dot, x - radius); Canvas.SetTop(dot, y - radius);
        canvas.Children.Add(dot);
    }

}
