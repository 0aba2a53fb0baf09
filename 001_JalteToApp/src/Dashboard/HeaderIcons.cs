using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.Display;
using JalteTo.Core.Files;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The card header's live glyphs: right of the ticker (breakout / stretch / breakdown / failed
/// tag vs the value-area bands), right of the price (POC magnet, else last vs VWAP) and the
/// Williams %R square. The rules are the ones the RT / RP / WR help cards describe.
/// </summary>
public static class HeaderIcons
{
    /// <summary>RT: 🚀 VAH breakout (rel vol &gt; 2) wins; else 📈 more than 2.5 ATR above VAL;
    /// else 🚫 VAL breakdown (rel vol &gt; 1.5); else ⛔ a recent high tagged VAH and last fell
    /// back (rel vol &gt; 1.6). Null when none fires or a level is missing.</summary>
    public static HeaderIcon? RightOfTicker(decimal? last, decimal? vah, decimal? val, decimal? relVolume,
        IReadOnlyList<decimal>? recentHighs, decimal? atr)
    {
        if (last is not { } p || p <= 0m) return null;
        decimal rel = relVolume ?? 1m;
        if (vah is { } hi && p > hi && rel > 2m) return Rt("rtBreakout", p, hi, rel, atr);
        if (val is { } lo && atr is > 0m && p - lo > 2.5m * atr.Value) return Rt("rtStretch", p, lo, rel, atr);
        if (val is { } lo2 && p < lo2 && rel > 1.5m) return Rt("rtBreakdown", p, lo2, rel, atr);
        if (vah is { } hi2 && p < hi2 && rel > 1.6m && recentHighs is { Count: > 0 } && recentHighs.Any(h => h >= hi2))
            return Rt("rtFailedBreak", p, hi2, rel, atr);
        return null;
    }

    private static HeaderIcon Rt(string key, decimal last, decimal level, decimal rel, decimal? atr)
    {
        var style = ProfileIconStyle.Current;
        var def = ProfileIconStyle.Def(key);
        string glyph = style.GlyphFor(key);
        string meaning = def is null ? key : def.Label + " — " + def.When;
        return new HeaderIcon
        {
            Key = key, Glyph = glyph, Color = style.ColorFor(key),
            Tip = IconTips.RightOfTicker(key, glyph, meaning, last, level, rel, atr),
        };
    }

    /// <summary>RP: the POC magnet (within 0.3% of last, yet more than 0.08 ATR away: ↑ teal /
    /// ↓ light red) overrides last vs session VWAP (↑ dark green / ↓ dark red). Null when VWAP
    /// and POC are both missing.</summary>
    public static HeaderIcon? RightOfPrice(decimal? last, decimal? poc, decimal? atr, decimal? vwap)
    {
        if (last is not { } p || p <= 0m) return null;
        if (poc is { } c && Math.Abs(p - c) / p < 0.003m && (atr is not > 0m || Math.Abs(p - c) > 0.08m * atr.Value))
            return Rp(p >= c ? "↑" : "↓", p >= c ? "#00CC88" : "#FF6666", p, c, "poc", atr);
        if (vwap is { } w && w > 0m)
            return Rp(p >= w ? "↑" : "↓", p >= w ? "#006400" : "#8B0000", p, w, "vwap", atr);
        return null;
    }

    private static HeaderIcon Rp(string glyph, string color, decimal last, decimal level, string kind, decimal? atr) => new()
    {
        Key = kind, Glyph = glyph, Color = color,
        Tip = IconTips.RightOfPrice(glyph, color, last, level, kind, atr),
    };

    /// <summary>WR: the square carries no glyph, only the fill for the reading (gray when
    /// there is none).</summary>
    public static HeaderIcon Williams(decimal? wr) => new()
    {
        Key = "WR", Glyph = "", Color = FileColors.WilliamsFill(wr), Tip = FileColors.WilliamsTip(wr),
    };
}
