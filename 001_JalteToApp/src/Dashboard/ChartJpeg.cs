using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalteTo.App.Dashboard;

/// <summary>
/// A picture of an element for a community post: the JPEG and its thumbnail. JPEG has no
/// transparency, so the element is drawn over its own background (or the card colour).
/// </summary>
public static class ChartJpeg
{
    private const int Quality = 88;
    private const int ThumbWidth = 240;
    private const double Scale = 2;   // drawn at twice the size, so text stays sharp when zoomed

    /// <summary>The element as it stands on screen. Throws InvalidOperationException when it has no size yet.</summary>
    public static (byte[] Jpeg, byte[] Thumb) Encode(FrameworkElement element)
    {
        double w = element.ActualWidth, h = element.ActualHeight;
        if (w < 1 || h < 1) throw new InvalidOperationException("The element has not been laid out.");
        var full = Render(element, w, h, Scale);
        return (Jpeg(full), Jpeg(Thumb(full)));
    }

    /// <summary>An element that is in no window (a card built for the post), laid out at <paramref name="width"/>.</summary>
    public static (byte[] Jpeg, byte[] Thumb) EncodeDetached(FrameworkElement element, double width)
    {
        element.Measure(new Size(width, double.PositiveInfinity));
        element.Arrange(new Rect(0, 0, width, element.DesiredSize.Height));
        element.UpdateLayout();
        double h = element.ActualHeight > 0 ? element.ActualHeight : element.DesiredSize.Height;
        if (h < 1) throw new InvalidOperationException("The element has no height.");
        var full = Render(element, width, h, Scale);
        return (Jpeg(full), Jpeg(Thumb(full)));
    }

    private static BitmapSource Render(FrameworkElement element, double w, double h, double scale)
    {
        var back = (element as Control)?.Background ?? (element as Panel)?.Background ?? (element as Border)?.Background;
        if (back is null || back is SolidColorBrush { Color.A: < 255 })
            back = Application.Current?.TryFindResource("Brush.TickerCard") as Brush ?? Brushes.White;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var area = new Rect(0, 0, w, h);
            dc.DrawRectangle(back, null, area);
            // The brush maps the element's own 0..w × 0..h onto the picture, whatever its place in a parent.
            dc.DrawRectangle(new VisualBrush(element) { Viewbox = area, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill }, null, area);
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    private static BitmapSource Thumb(BitmapSource full)
    {
        double s = Math.Min(1, ThumbWidth / (double)full.PixelWidth);
        var t = new TransformedBitmap(full, new ScaleTransform(s, s));
        t.Freeze();
        return t;
    }

    private static byte[] Jpeg(BitmapSource source)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = Quality };
        enc.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
