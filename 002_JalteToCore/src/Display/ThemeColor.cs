namespace JalteTo.Core.Display;

/// <summary>
/// Platform-neutral theme values: defaults, gap clamping, card scaling and colour
/// parsing and conversion.
/// </summary>
public static class ThemeColor
{
    public const string DefaultBackground = "#0F1419";
    public const string DefaultCard = "#161C24";
    public const int DefaultCardGap = 8;
    public const int MinSideGap = 4;
    public const int MinRowGap = 0;
    public const int MaxCardGap = 8;
    public const double MaxCardScale = 1.22;

    /// <summary>
    /// The card width the dashboard renders at 1x. <see cref="FitCardScale"/> caps the
    /// scale so a scaled card still fits the available width, and never goes below 1x.
    /// </summary>
    public const double CardFitWidth = 360.0;

    /// <summary>
    /// The side gap is held to 4..8 px, so the card scale stays between 1.0 and 1.22.
    /// </summary>
    public static int ClampSideGap(int gap) => Math.Clamp(gap, MinSideGap, MaxCardGap);
    /// <summary>
    /// Rows may touch (gap 0) but never space wider than 8 px.
    /// </summary>
    public static int ClampRowGap(int gap) => Math.Clamp(gap, MinRowGap, MaxCardGap);

    /// <summary>
    /// One scale for the whole density choice: card size follows the side gap, growing
    /// as the gap shrinks. The row gap does not change a card's geometry.
    /// </summary>
    public static double CardScale(int sideGap, int rowGap = DefaultCardGap)
    {
        const int min = MinSideGap;
        const int max = MaxCardGap;
        // Gap 8 gives 0 and scale 1.0; gap 4 gives 1 and scale 1.22; gap 6 gives 1.11.
        var shrink = min <= 0 ? 0 : (double)(max - ClampSideGap(sideGap)) / min;
        return 1.0 + shrink * 0.22;
    }

    /// <summary>Scale for table fonts; fixed regardless of the side gap.</summary>
    public static double TableFontScale(int sideGap) => 1.40;

    /// <summary>
    /// The scale a panel can afford: the <paramref name="desired"/> density, capped so a
    /// card at that scale still fits the available width, and never below 1x. Widths of
    /// 1 or less mean "not measured yet" and keep the desired scale.
    /// </summary>
    public static double FitCardScale(double desired, double availableWidth)
    {
        // Desired values outside 1.0..1.22 are pulled into that range first.
        var target = Math.Clamp(desired, 1.0, MaxCardScale);
        // Before layout the width is often 0 or 1; shrinking then would flash a too-small card.
        if (availableWidth <= 1.0) return target;
        var fit = availableWidth / CardFitWidth;
        // At 400 px the fit is 1.11, so a desired 1.22 drops to 1.11; below 360 px the card stays
        // at 1x and may overflow.
        return fit < 1.0 ? 1.0 : Math.Min(target, fit);
    }

    public static string Normalize(string? hex, string? fallback = null)
    {
        // Output is always uppercase #RRGGBB, so "#abc" becomes "#AABBCC".
        if (TryParse(hex, out var r, out var g, out var b)) return ToHex(r, g, b);
        if (TryParse(fallback, out r, out g, out b)) return ToHex(r, g, b);
        // When neither input parses, the dashboard background is returned.
        return DefaultBackground;
    }

    public static bool TryParse(string? hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var text = hex.Trim();
        if (text[0] == '#') text = text[1..];
        // Eight digits here are taken as RRGGBBAA and the trailing pair dropped, the reverse of
        // ProfileIconStyle and WidgetIconColors.
        if (text.Length == 8) text = text[..6];
        if (text.Length == 3) text = $"{text[0]}{text[0]}{text[1]}{text[1]}{text[2]}{text[2]}";
        if (text.Length != 6) return false;
        if (!int.TryParse(text[..2], System.Globalization.NumberStyles.HexNumber,
                          System.Globalization.CultureInfo.InvariantCulture, out r)
            || !int.TryParse(text.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                             System.Globalization.CultureInfo.InvariantCulture, out g)
            || !int.TryParse(text.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                             System.Globalization.CultureInfo.InvariantCulture, out b))
        {
            // Zeroing again means a half-parsed colour never leaks out through the out values.
            r = g = b = 0;
            return false;
        }
        return true;
    }

    public static string ToHex(int r, int g, int b)
        => $"#{Math.Clamp(r, 0, 255):X2}{Math.Clamp(g, 0, 255):X2}{Math.Clamp(b, 0, 255):X2}";

    /// <summary>Hue/saturation/value model: red 0, green 120, blue 240.</summary>
    public static void ToHsv(int r, int g, int b, out double h, out double s, out double v)
    {
        var rr = Math.Clamp(r, 0, 255) / 255.0;
        var gg = Math.Clamp(g, 0, 255) / 255.0;
        var bb = Math.Clamp(b, 0, 255) / 255.0;
        var max = Math.Max(rr, Math.Max(gg, bb));
        var min = Math.Min(rr, Math.Min(gg, bb));
        v = max;
        var delta = max - min;
        s = max <= 0 ? 0 : delta / max;
        if (delta <= 1e-9) { h = 0; return; }
        // Hue for a red maximum can go negative; adding 6 keeps it in 0..360, e.g. magenta gives
        // 300.
        if (Math.Abs(max - rr) < 1e-9) h = 60 * (((gg - bb) / delta) + (gg < bb ? 6 : 0));
        else if (Math.Abs(max - gg) < 1e-9) h = 60 * (((bb - rr) / delta) + 2);
        else h = 60 * (((rr - gg) / delta) + 4);
    }

    public static void FromHsv(double h, double s, double v, out int r, out int g, out int b)
    {
        // Hue wraps into 0..360, so -30 becomes 330 and 720 becomes 0.
        h = ((h % 360) + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        var c = v * s;
        var x = c * (1 - Math.Abs((h / 60 % 2) - 1));
        var m = v - c;
        double rr, gg, bb;
        if (h < 60) { rr = c; gg = x; bb = 0; }
        else if (h < 120) { rr = x; gg = c; bb = 0; }
        else if (h < 180) { rr = 0; gg = c; bb = x; }
        else if (h < 240) { rr = 0; gg = x; bb = c; }
        else if (h < 300) { rr = x; gg = 0; bb = c; }
        else { rr = c; gg = 0; bb = x; }
        // Rounding makes ToHsv then FromHsv return the same whole-number channels.
        r = (int)Math.Round((rr + m) * 255);
        g = (int)Math.Round((gg + m) * 255);
        b = (int)Math.Round((bb + m) * 255);
    }

    public static string FromHsvHex(double h, double s, double v)
    { FromHsv(h, s, v, out var r, out var g, out var b); return ToHex(r, g, b); }

    /// <summary>
    /// Integer Rec. 601 luma in 0..255; white gives 255, black 0.
    /// </summary>
    public static int Luma(int r, int g, int b)
        => (Math.Clamp(r, 0, 255) * 299 + Math.Clamp(g, 0, 255) * 587 + Math.Clamp(b, 0, 255) * 114) / 1000;

    public static bool IsLight(string? hex, int threshold = 160)
        => TryParse(hex, out var r, out var g, out var b) && Luma(r, g, b) >= threshold;
}
