using System;

namespace JalteTo.App.Dashboard;

/// <summary>Reads the hit glyphs written into a screener cell ("👜", "🛠×2", …).</summary>
public static class HitCounter
{
    /// <summary>Whether the cell carries the glyph. The emoji variation selector (U+FE0F) is
    /// ignored on both sides, so "⚠" matches "⚠️".</summary>
    public static bool ContainsGlyph(string? cell, string glyph)
    {
        if (string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(glyph)) return false;
        return cell.Replace("\uFE0F", "").Contains(glyph.Replace("\uFE0F", ""), StringComparison.Ordinal);
    }
}
