using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

// One convergence window on a small chart: the bars it ran over, and on them WHERE each
// level confirmed and WHEN the window settled. Dollars stay on the price axis; the target,
// fail and entry lines name their level, with percentages on the target and fail lines.
// A settled window flags its result on the line; a standing one draws out to its deadline.
public static class ConvergenceChart
{
    // The card's canvas size.
    public const double W = 340, H = 170;
    // Right edge reserves 8 so labels right-aligned to x 332 stay on the canvas.
    private const double Left = 6, Right = 8, Top = 24, Bottom = 22;

    /// <summary>
    /// This is a Windows zone id, so the lookup throws on systems that only know IANA ids. It
    /// covers both EST and EDT.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private static string Clock(DateTimeOffset t) =>
        TimeZoneInfo.ConvertTime(t, Eastern).ToString("h:mm", CultureInfo.InvariantCulture);
    private static string Money(decimal v) => v.ToString("$0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// A true minus sign is used, not a hyphen. Zero shows as "+0.00%".
    /// </summary>
    private static string Pct(decimal v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.00", CultureInfo.InvariantCulture) + "%";
    private static SolidColorBrush Hex(string hex, string fallback, byte? alpha = null)
    {
        Color c;
        // A blank or unparseable color falls back to the default. Any other exception from the
        // converter is not caught.
        try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex); }
        catch (FormatException) { c = (Color)ColorConverter.ConvertFromString(fallback); }
        if (alpha is byte a) c = Color.FromArgb(a, c.R, c.G, c.B);
        // Frozen brushes can be shared and cannot be changed later.
        var b = new SolidColorBrush(c); b.Freeze(); return b;
    }

    public static Brush TextOn(Brush fill)
    {
        // Non-solid brushes such as gradients get black text.
        if (fill is not SolidColorBrush s) return Brushes.Black;
        var c = s.Color;
        // This is Rec. 709 luma on 0–255 channels, ignoring alpha and gamma. Above 0.55 the fill
        // counts as light and gets black text.
        var lum = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255d;
        return lum > 0.55 ? Brushes.Black : Brushes.White;
    }

    public static FrameworkElement Build(ConvergenceCube cube, ConvergenceRun r,
        IReadOnlyList<OhlcBar> bars, SetupWidgetStyle style, Brush ink, Brush muted,
        bool fitPrice = false)
    {
        var bmp = new Canvas { Width = W, Height = H, Background = Brushes.Transparent, ClipToBounds = true };
        var up = Hex(style.MoveUpColor, "#3DDC84");
        var down = Hex(style.MoveDownColor, "#FF6666");
        var met = Hex(style.ConvMetFont, "#3DDC84");
        var wait = Hex(style.ConvWaitFont, "#F2C94C");

        // Nothing to draw until the window has a first mark, level or trigger.
        if (r.Marks.Count == 0 && r.L1At is null && r.TriggerAt is null)
        {
            Note(bmp, "No levels met yet.", muted);
            return bmp;
        }

        // When there are no marks, the first level time is preferred over the trigger time. The
        // guard above ensures at least one of them is set.
        var first = r.Marks.Count > 0 ? r.Marks[0].At : (r.L1At ?? r.TriggerAt)!.Value;
        var start = first.AddMinutes(-5);
        var windowLast = r.Marks.Count > 0 ? r.Marks[^1].At : first;
        var lastBarAt = bars.Count > 0 ? bars[^1].Time : (DateTimeOffset?)null;
        // A settled window ends 5 min past its result or expiry; a standing one runs to
        // its deadline, else to the newest bar.
        var liveEnd = r.Status switch
        {
            ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.TimedOut
                when r.ResultAt is not null => r.ResultAt.Value.AddMinutes(5),
            ConvergenceStatus.Expired when r.ExpiredAt is not null => r.ExpiredAt.Value.AddMinutes(5),
            ConvergenceStatus.Standing => r.Deadline ?? lastBarAt,
            _ => (DateTimeOffset?)null
        };
        // Otherwise the newest bar or 5 min past the last mark, whichever is later.
        var end = liveEnd ?? new[] { lastBarAt, windowLast.AddMinutes(5) }
            .Where(t => t is not null).Select(t => t!.Value).DefaultIfEmpty(first.AddMinutes(30)).Max();
        // A window whose result or deadline lands right on its last mark still gets 3 minutes of
        // room past it, so the last badge does not sit on the right edge.
        if (end < windowLast.AddMinutes(3)) end = windowLast.AddMinutes(3);
        // Guards the division in X: a zero or negative span would give NaN or flipped positions.
        if (end <= start) end = start.AddMinutes(30);
        double X(DateTimeOffset t) => Left + (W - Right - Left) *
            Math.Clamp((t - start).TotalSeconds / (end - start).TotalSeconds, 0, 1);

        // Bars with a non-positive close are dropped so they do not drag the price axis to zero.
        // Bars outside the window are dropped as well.
        var series = bars.Where(b => b.Time >= start && b.Time <= end && b.Close > 0).ToList();
        // Fewer than two bars cannot make a line, and ClosestClose below needs at least one.
        if (series.Count < 2)
        {
            Note(bmp, $"No intraday bars loaded for ${r.Ticker} yet. Open its card chart once, or wait for the next slice.", muted);
            return bmp;
        }

        // The bar nearest a mark that carries no price.
        decimal ClosestClose(DateTimeOffset t) =>
            series.OrderBy(b => Math.Abs((b.Time - t).TotalSeconds)).First().Close;

        var trigger = r.TriggerPrice is > 0 ? r.TriggerPrice.Value : (decimal?)null;
        // The target is computed from the entry and the move percentage. For example, 50.00 with
        // MovePct 2 gives 51.00, and MovePct −2 gives 49.00.
        var target = trigger is { } te && r.MovePct is { } mp ? te * (1 + mp / 100m) : (decimal?)null;
        // A bar with no high or low (zero) falls back to its close.
        var hiBar = series.Max(b => b.High > 0 ? b.High : b.Close);
        var loBar = series.Min(b => b.Low > 0 ? b.Low : b.Close);
        // Walk-through replay (`fitPrice`) fits the axis to the entry and the computed
        // target only; static charts also make room for the card's targets and fail price.
        IEnumerable<decimal?> prices = fitPrice
            ? new decimal?[] { trigger, target }
            : new decimal?[] { trigger, r.Target, r.Target2, r.FailPrice, target };
        var pool = series.Select(b => b.Close).Concat(new[] { hiBar, loBar })
            .Concat(prices.Where(p => p is > 0).Select(p => p!.Value))
            .Concat(r.Marks.Where(m => m.Price is > 0).Select(m => m.Price!.Value)).ToList();
        var lo = pool.Min();
        var hi = pool.Max();
        // When the range is flat (hi == lo), the pad falls back to 0.05% of the price. For
        // example, at $100 it pads by $0.05, which keeps hi − lo non-zero for Y.
        var pad = Math.Max((hi - lo) * 0.08m, hi * 0.0005m);
        lo -= pad;
        hi += pad;
        double Y(decimal p) => Top + (H - Bottom - Top) * (double)((hi - p) / (hi - lo));

        // The window, shaded behind everything it describes.
        if (r.TriggerAt is { } ts && r.Deadline is { } dl)
        {
            // The band spans from the trigger to the deadline. It is at least 1 px wide, so a
            // deadline at or before the trigger still shows.
            var band = new Rectangle { Width = Math.Max(1, X(dl) - X(ts)), Height = 134,
                Fill = Hex(style.ConvWaitFont, "#F2C94C", 24) };
            Canvas.SetLeft(band, X(ts)); Canvas.SetTop(band, 14);
            bmp.Children.Add(band);
            Label(bmp, $"window to {Clock(dl)}", X(ts) + 4, 2, muted, 9);
        }

        var placed = new List<Rect>();
        void Price(string text, double x, double y, Brush brush, double size = 9.5, bool alignRight = false)
        {
            var w = text.Length * size * 0.56;
            // Right-aligned labels end 2 px short of x 332, using the same rough width estimate of
            // 0.56 × font size per character.
            if (alignRight) x = 332 - w - 2;
            // Top is clamped to 157 so a label of size 9 or 9.5 (height size + 3) still ends
            // inside the 170 px canvas.
            var rect = new Rect(Math.Max(0, x), Math.Clamp(y, 0, 157), w, size + 3);
            for (var i = 1; i <= 8 && placed.Any(p => p.IntersectsWith(rect)); i++)
            {
                // Candidate offsets alternate down then up in widening steps: with size 9.5 (step
                // 12.5), i = 1..4 give +12.5, −12.5, +25, −25. After eight tries the label is
                // placed even if it still overlaps.
                var shift = (i + 1) / 2 * (size + 3) * (i % 2 == 1 ? 1 : -1);
                rect.Y = Math.Clamp(y + shift, 0, 157);
            }
            placed.Add(rect);
            Label(bmp, text, rect.X, rect.Y, brush, size);
        }

        // H/L pins: the high and low of the bars shown, as dotted keys.
        HLine(bmp, Y(hiBar), muted, true, 0.45, dots: true);
        HLine(bmp, Y(loBar), muted, true, 0.45, dots: true);
        Price($"H {Money(hiBar)}", 0, Y(hiBar) - 13, muted, 9, alignRight: true);
        Price($"L {Money(loBar)}", 0, Y(loBar) + 1, muted, 9, alignRight: true);

        void Reference(decimal price, Brush brush, string text, bool labelBelow)
        {
            // Because lo and hi already include every card price in static mode, the off-range
            // branch mainly serves fitPrice replays.
            if (price >= lo && price <= hi)
            {
                HLine(bmp, Y(price), brush, true);
                Price(text, 8, labelBelow ? Y(price) + 1 : Y(price) - 13, brush, alignRight: false);
            }
            else
            {
                // Off the padded range: say it at the matching band edge instead of
                // dropping it.
                var above = price > hi;
                Price(text + (above ? " ↑" : " ↓"), 8, above ? 12 : 136, brush);
            }
        }
        // The percentage is negated for shorts, so a short card reads as a drop.
        if (r.Target is { } tgt) Reference(tgt, up, $"target {Money(tgt)} ({Pct(cube.Direction == ConvergenceDirection.Short ? -cube.ExpectedPct : cube.ExpectedPct)})", false);
        // The second target always shows the negated expected percentage, whatever the direction.
        if (r.Target2 is { } tg2) Reference(tg2, up, $"target {Money(tg2)} ({Pct(-cube.ExpectedPct)})", true);
        if (r.FailPrice is { } fail && trigger is { } tr0)
            Reference(fail, down, $"fails @ {Money(fail)} ({Pct((fail / tr0 - 1) * 100)})", true);

        // Entry, labeled: the fail percentage is measured from it.
        if (trigger is { } ent)
        {
            HLine(bmp, Y(ent), muted, false, 0.5);
            Price($"entry {Money(ent)}", 0, Y(ent) - 13, muted, alignRight: true);
        }

        // The tape.
        var priceLine = new Polyline { Stroke = ink, StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round };
        // Points follow the order of the bars as given. The series is not sorted here, and X
        // clamps out-of-range times to the edges.
        foreach (var b in series) priceLine.Points.Add(new Point(X(b.Time), Y(b.Close)));
        bmp.Children.Add(priceLine);

        // Every met level, plotted where it confirmed: at its own price, or at the nearest
        // bar's close when it has none. Marks within 15 px of the previous one form a group.
        var badgeText = TextOn(met);
        FrameworkElement MetBadge((ConvergenceMark m, int i, double x, double y) p)
        {
            var mark = p.m;
            var badge = new Grid { Width = 14, Height = 14,
                ToolTip = mark.Level + " · " + Clock(mark.At) +
                    (mark.Met.Count > 0 ? " · " + string.Join(", ", mark.Met.Select(ConvergenceIndicators.Label)) : "") };
            badge.Children.Add(new Ellipse { Fill = met });
            badge.Children.Add(new TextBlock { Text = p.i.ToString(CultureInfo.InvariantCulture), FontSize = 9,
                FontWeight = FontWeights.Bold, Foreground = badgeText,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return badge;
        }
        var pts = r.Marks.Select((m, i) => (m, i: i + 1, x: X(m.At),
            y: Y(m.Price is > 0 ? m.Price.Value : ClosestClose(m.At)))).ToList();
        var groups = new List<List<(ConvergenceMark m, int i, double x, double y)>>();
        foreach (var p in pts)
        {
            var g = groups.Count > 0 ? groups[^1] : null;
            // Only the group's last member is compared, so a slowly drifting run of marks can
            // chain into one long group.
            if (g != null && Math.Abs(p.x - g[^1].x) < 15 && Math.Abs(p.y - g[^1].y) < 15) g.Add(p);
            else groups.Add(new() { p });
        }
        // A numbered badge per mark, details on hover; a group fans its badges out into a
        // row above (or below) its marks, each tied back to its mark by a thin line.
        var lastLabel = double.MinValue;
        foreach (var g in groups)
        {
            if (g.Count == 1)
            {
                var p = g[0];
                var badge = MetBadge(p);
                Canvas.SetLeft(badge, p.x - 7); Canvas.SetTop(badge, p.y - 7);
                bmp.Children.Add(badge);
            }
            else
            {
                // The badge row sits 26 px above the highest mark, but never above y 26, so it
                // clears the window band's label.
                var ry = Math.Max(26, g.Min(p => p.y) - 26);
                // Too close above the marks: put the row below them instead.
                if (ry > g.Min(p => p.y) - 14) ry = Math.Min(132, g.Max(p => p.y) + 12);
                // Right-align so the row never runs over the plot's right edge.
                var rx = Math.Min(g[0].x - 2, 332 - (16 * g.Count) - 4);
                for (var j = 0; j < g.Count; j++)
                {
                    var p = g[j];
                    var sx = rx + j * 16;
                    bmp.Children.Add(new Line { X1 = sx + 7, Y1 = ry + 7, X2 = p.x, Y2 = p.y,
                        Stroke = met, StrokeThickness = 0.8, Opacity = 0.7 });
                    Dot(bmp, p.x, p.y, met, 2);
                    var badge = MetBadge(p);
                    Canvas.SetLeft(badge, sx); Canvas.SetTop(badge, ry);
                    bmp.Children.Add(badge);
                }
                var gap = (g[^1].m.At - g[0].m.At).TotalSeconds;
                // The burst note appears only for three or more levels that confirmed within two
                // minutes of each other.
                if (g.Count >= 3 && gap <= 120)
                    Price($"⚡ {g.Count} levels in {Math.Round(gap):0} s", rx + g.Count * 16 + 3,
                        ry + 1, wait, 9, alignRight: false);
            }

            var x0 = g[0].x;
            // A time label is skipped when it would land within 28 px of the previous one, so the
            // labels never overlap on the axis.
            if (x0 - lastLabel > 28) { Label(bmp, Clock(g[0].m.At), x0 - 12, 156, muted, 9); lastLabel = x0; }
        }

        // The result is pinned at the computed target price even on a miss, so it reads on the
        // target line. Without an entry or move percentage, no result flag is drawn.
        if (r.ResultAt is { } res && target is { } tp)
        {
            var hit = r.Status == ConvergenceStatus.Hit;
            // TimedOut is flagged "EXP" in its own color, which is separate from the Expired
            // status handled below.
            var expired = r.Status == ConvergenceStatus.TimedOut;
            var col = hit ? up : expired ? Hex("#C9A6FF", "#C9A6FF") : down;
            Dot(bmp, X(res), Y(tp), col, 4.5);
            // The x position is capped at 280 so the label text stays on the canvas.
            Price($"{(hit ? "HIT " : expired ? "EXP " : "MISS ")}{Clock(res)}", Math.Min(X(res) + 6, 280), Y(tp) - 15, col);
        }
        else if (r.Status == ConvergenceStatus.Standing)
        {
            var bar = series[^1];
            Dot(bmp, X(bar.Time), Y(bar.Close), wait, 3.5);
            Price("now", Math.Min(X(bar.Time) + 5, 310), Y(bar.Close) - 14, wait);
        }
        else if (r.Status == ConvergenceStatus.Expired && r.ExpiredAt is { } exp)
            Label(bmp, $"expired {Clock(exp)}", Math.Min(X(exp) + 4, 262), 14, muted, 9.5);

        // Deadline landmark on the time axis, unless a mark's time label sits too close.
        if (r.Deadline is { } dd && dd <= end && X(dd) - lastLabel > 28)
            Label(bmp, Clock(dd), Math.Min(X(dd) - 12, 308), 156, muted, 9);
        return bmp;
    }

    private static void Note(Canvas canvas, string text, Brush muted) =>
        canvas.Children.Add(new TextBlock { Text = text, Width = W - 20, TextWrapping = TextWrapping.Wrap,
            FontSize = 11, Foreground = muted, Margin = new Thickness(10, 34 + 35, 0, 0) });

    private static void Label(Canvas canvas, string text, double x, double y, Brush brush, double size)
    {
        var tb = new TextBlock { Text = text, FontSize = size, Foreground = brush };
        Canvas.SetLeft(tb, Math.Max(0, x)); Canvas.SetTop(tb, Math.Clamp(y, 0, 157));
        canvas.Children.Add(tb);
    }

    // dots = quiet price keys (the H/L pins); target and fail lines dash, the entry line stays solid.
    private static void HLine(Canvas canvas, double y, Brush brush, bool dashed,
        double opacity = 1, bool dots = false)
    {
        var line = new Line { X1 = Left, X2 = W - Right, Y1 = y, Y2 = y, Stroke = brush,
            StrokeThickness = 1, Opacity = opacity };
        // Dots use a 1-on, 3-off pattern; dashes use 4-on, 3-off.
        if (dashed) line.StrokeDashArray = dots ? new DoubleCollection { 1, 3 }
            : new DoubleCollection { 4, 3 };
        canvas.Children.Add(line);
    }

    private static void Dot(Canvas canvas, double x, double y, Brush brush, double r)
    {
        var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = brush };
        Canvas.SetLeft(e, x - r); Canvas.SetTop(e, y - r);
        canvas.Children.Add(e);
    }
}
