using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Market;

namespace JalteTo.App;

/// <summary>
/// The cycle markup window's charts: candles for one cycle frame with its average, the 38–62%
/// zone and a level line, plus a matching volume strip. Both use the same bar spacing, so the
/// volume bars sit under their candles; the chart's Width and MinHeight are what the markup layer
/// is fitted to.
/// </summary>
public static class CandleChart
{
    private const double Axis = 56, Pad = 12;
    private static readonly Brush Up = Frozen("#3DDC84"), Down = Frozen("#FF7A6E"), Avg = Frozen("#F2C94C"),
        Zone = Frozen("#302EE6C5"), Level = Frozen("#8B9BB0"), Ink = Frozen("#8B9BB0");

    // Spacing per bar: wide for few bars, at least 4 px so two years of months or weeks still fit.
    private static double Step(int count) => Math.Clamp(1000.0 / Math.Max(count, 1), 4, 16);

    /// <summary>The candle chart of <paramref name="frame"/>'s bars. Without the volume strip the
    /// chart takes the strip's height too.</summary>
    public static Canvas Render(CycleFrame frame, (decimal Low, decimal High)? zone, decimal? level,
        bool showZone, bool showVolume, bool showAvg)
    {
        var bars = frame.Bars;
        double step = Step(bars.Count), height = showVolume ? 420 : 472;
        var canvas = new Canvas { Width = bars.Count * step + Axis, Height = height, MinHeight = height, ClipToBounds = true };
        if (bars.Count == 0) return canvas;

        decimal lo = bars.Min(b => b.Low), hi = bars.Max(b => b.High);
        if (showZone && zone is { } z) { lo = Math.Min(lo, z.Low); hi = Math.Max(hi, z.High); }
        if (level is { } lv) { lo = Math.Min(lo, lv); hi = Math.Max(hi, lv); }
        if (hi <= lo) hi = lo + 1;
        double Y(decimal p) => Pad + (double)((hi - p) / (hi - lo)) * (height - 2 * Pad);
        double right = bars.Count * step;

        if (showZone && zone is { } zz)
            Add(canvas, new Rectangle { Width = right, Height = Math.Max(1, Y(zz.Low) - Y(zz.High)), Fill = Zone }, 0, Y(zz.High));
        if (level is { } l)
        {
            Add(canvas, new Line { X1 = 0, X2 = right, Y1 = Y(l), Y2 = Y(l), Stroke = Level, StrokeThickness = 1, StrokeDashArray = [4, 3] }, 0, 0);
            Label(canvas, l, Y(l), right);
        }

        double body = Math.Max(1, step * 0.65);
        for (int i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            var brush = b.Close >= b.Open ? Up : Down;
            double x = i * step + step / 2;
            Add(canvas, new Line { X1 = x, X2 = x, Y1 = Y(b.High), Y2 = Y(b.Low), Stroke = brush, StrokeThickness = 1 }, 0, 0);
            double top = Y(Math.Max(b.Open, b.Close));
            Add(canvas, new Rectangle { Width = body, Height = Math.Max(1, Y(Math.Min(b.Open, b.Close)) - top), Fill = brush }, x - body / 2, top);
        }

        // The frame's own average (AvgPeriod bars of closes), drawn once enough bars exist.
        int n = frame.AvgPeriod;
        if (showAvg && n > 0 && bars.Count >= n)
        {
            var line = new Polyline { Stroke = Avg, StrokeThickness = 1.5 };
            decimal sum = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                sum += bars[i].Close;
                if (i >= n) sum -= bars[i - n].Close;
                if (i >= n - 1) line.Points.Add(new Point(i * step + step / 2, Y(sum / n)));
            }
            Add(canvas, line, 0, 0);
        }

        Label(canvas, hi, Y(hi), right);
        Label(canvas, lo, Y(lo), right);
        Label(canvas, bars[^1].Close, Y(bars[^1].Close), right);
        return canvas;
    }

    /// <summary>The volume strip under <see cref="Render"/>'s candles, scaled to the frame's largest bar.</summary>
    public static Canvas Volume(CycleFrame frame)
    {
        var bars = frame.Bars;
        double step = Step(bars.Count), height = 50;
        var canvas = new Canvas { Width = bars.Count * step + Axis, Height = height, ClipToBounds = true };
        decimal max = bars.Count == 0 ? 0 : bars.Max(b => b.Volume);
        if (max <= 0) return canvas;
        double w = Math.Max(1, step * 0.65);
        for (int i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            double h = (double)(b.Volume / max) * (height - 2);
            Add(canvas, new Rectangle { Width = w, Height = Math.Max(0, h), Fill = b.Close >= b.Open ? Up : Down, Opacity = 0.6 },
                i * step + (step - w) / 2, height - h);
        }
        return canvas;
    }

    private static void Add(Canvas canvas, UIElement e, double left, double top)
    {
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        canvas.Children.Add(e);
    }

    private static void Label(Canvas canvas, decimal price, double y, double right) =>
        Add(canvas, new TextBlock
        {
            Text = price.ToString(price >= 100 ? "0.00" : "0.00##", CultureInfo.InvariantCulture),
            FontSize = 11, Foreground = Ink,
        }, right + 6, y - 8);

    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
