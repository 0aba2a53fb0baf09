namespace JalteTo.App.Dashboard;

using System;
using System.Windows.Media;

/// <summary>
/// Whether a colour is light enough that black text belongs on it, and the WCAG contrast ratio that
/// decides it; inks that fail against their backdrop are moved until they read.
/// </summary>
public static class PillContrast
{
    static readonly Color DarkInk = Color.FromRgb(0x10, 0x16, 0x1D);
    static readonly Color LightInk = Colors.White;

    public static readonly Color PickerBack = Color.FromRgb(0x11, 0x1A, 0x1F);
    public const double MinRatio = 3.0;   // WCAG AA's floor for this text size.

    public static double Luminance(Color c)
    {
        static double Ch(byte v)
        {
            double x = v / 255d;
            // The sRGB linearisation step: channels at or below 0.03928 are linear, the rest
            // follow the 2.4 power curve.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    public static double Ratio(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // hi/lo rather than a subtraction that can reorder itself into a negative difference.
        (double hi, double lo) = la >= lb ? (la, lb) : (lb, la);
        // The 0.05 offsets keep the ratio finite against black; white on black gives 1.05 / 0.05 =
        // 21.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>An ink's alpha resolved against its backdrop to the solid it paints — so a translucent
    /// ink is measured by what the eye actually reads, not its raw channels.</summary>
    public static Color Over(Color fg, Color bg)
    {
        double a = fg.A / 255d;
        byte Ch(byte f, byte b) => (byte)Math.Round(f * a + b * (1 - a));
        return Color.FromRgb(Ch(fg.R, bg.R), Ch(fg.G, bg.G), Ch(fg.B, bg.B));
    }

    public static Color Mix(Color a, Color b, double t)
    {
        byte Ch(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromRgb(Ch(a.R, b.R), Ch(a.G, b.G), Ch(a.B, b.B));
    }

    public static bool IsLight(Color c) => Luminance(c) > 0.40;

    /// <summary>Whichever of the two inks reads against <paramref name="bg"/> with the greater margin.</summary>
    public static Color BestInk(Color bg) => Ratio(DarkInk, bg) >= Ratio(LightInk, bg) ? DarkInk : LightInk;

    /// <summary>
    /// The closest ink to <paramref name="c"/> that contrasts with <paramref name="bg"/> at least
    /// <paramref name="min"/>:1: mixed toward black on a light backdrop and toward white on a dark one,
    /// in steps of 5%. When no step reaches the floor, the better of the two fixed inks
    /// (<c>BestInk</c>) is taken. Returns the input unchanged when it already passes.
    /// </summary>
    public static Color Fix(Color c, Color bg, double min = MinRatio)
    {
        // It is the ink over the backdrop that must contrast, not its raw channels.
        Color shown = Over(c, bg);
        if (Ratio(shown, bg) >= min) return c;
        Color toward = IsLight(bg) ? Colors.Black : Colors.White;
        // The upper bound carries a small margin because repeated 0.05 steps accumulate rounding
        // and the last step might otherwise land just above 1.0 and be skipped.
        for (double t = 0.05; t <= 1.0001; t += 0.05)
        {
            // Mixing starts from the resolved solid, so the returned colour is always opaque even
            // when the input was translucent.
            Color mix = Mix(shown, toward, t);
            if (Ratio(mix, bg) >= min) return mix;
        }
        return BestInk(bg);
    }

    /// <summary>A brush's colour, or null when the brush is not a solid colour — nothing to measure,
    /// leave those alone rather than guess.</summary>
    public static Color? ColorOf(Brush? b) => b is SolidColorBrush s ? s.Color : null;

    /// <summary>
    /// What <paramref name="brush"/> should be painted on a <paramref name="back"/> backdrop so a
    /// mark that spends it stays readable: the brush unchanged when it already passes, otherwise a
    /// <b>new solid, frozen</b> brush at <c>Fix</c>'s colour, never a mutation of the input.
    /// </summary>
    public static Brush Readable(Brush brush, Color back)
    {
        if (ColorOf(brush) is not Color c) return brush;
        Color fixedColor = Fix(c, back);
        if (fixedColor == c) return brush;
        // The colour is rebuilt from its RGB channels alone, so the new brush is fully opaque.
        var solid = new SolidColorBrush(Color.FromRgb(fixedColor.R, fixedColor.G, fixedColor.B));
        solid.Freeze();
        return solid;
    }
}
