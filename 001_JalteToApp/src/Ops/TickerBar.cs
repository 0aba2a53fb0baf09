using System.Globalization;

namespace JalteTo.App.Ops;

/// <summary>Draws a health snapshot as a ticker-style strip image (dark bar, "LABEL value" items).</summary>
public static class TickerBar
{
    /// <summary>The strip as a 1280×40 bitmap, or null when there is no snapshot.</summary>
    public static System.Drawing.Bitmap? Render(HealthSnapshot? s)
    {
        if (s is null) return null;
        // The warn colour applies at 50% CPU or more and at a working set of 2048 MB or more.
        // Uptime counts whole hours, so 26 h 5 min shows "26h 05m" rather than rolling into days.
        var items = new (string Label, string Value, bool Warn)[]
        {
            ("CPU", s.CpuPct.ToString("0", CultureInfo.InvariantCulture) + "%", s.CpuPct >= 50),
            ("RAM", s.WorkingSetMb + " MB", s.WorkingSetMb >= 2048),
            ("HEAP", s.ManagedMb + " MB", false),
            ("THREADS", s.Threads.ToString(CultureInfo.InvariantCulture), false),
            ("UP", $"{(int)s.Uptime.TotalHours}h {s.Uptime.Minutes:00}m", false),
            ("AT", s.At.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture), false),
        };
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new System.Drawing.Bitmap(1280, 40);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.Clear(System.Drawing.Color.FromArgb(0x0F, 0x14, 0x19));
        using var labelFont = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold);
        using var valueFont = new System.Drawing.Font("Segoe UI", 13f);
        using var muted = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x8B, 0x9B, 0xB0));
        using var ink = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xE8, 0xEE, 0xF5));
        using var warn = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xFF, 0x7A, 0x6E));
        // Items run left to right with no wrapping, and anything past 1280 px is clipped.
        float x = 16;
        foreach (var (label, value, isWarn) in items)
        {
            g.DrawString(label, labelFont, muted, x, 11);
            x += g.MeasureString(label, labelFont).Width + 4;
            g.DrawString(value, valueFont, isWarn ? warn : ink, x, 9);
            x += g.MeasureString(value, valueFont).Width + 28;
        }
        return bmp;
    }
}
