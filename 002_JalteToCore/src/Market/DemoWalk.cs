using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// The seeded price walk behind the demo charts (convergence and swings): closes follow
/// straight lines between the story's anchors with a repeatable wiggle on top, and each band
/// keeps the bars of its time range inside a price zone.
/// </summary>
public static class DemoWalk
{
    /// <summary>Bars starting in [From, To) stay between the two prices (a result zone).</summary>
    public sealed record Band(DateTimeOffset From, DateTimeOffset To, decimal Low, decimal High);

    /// <summary>A stable seed from text (FNV-1a), the same on every run and machine.</summary>
    public static int Seed(string text)
    {
        unchecked
        {
            var h = (int)2166136261;
            foreach (var ch in text ?? "")
                h = (h ^ ch) * 16777619;
            return h & 0x7FFFFFFF;
        }
    }

    /// <summary>One bar per (start, end) slot. A slot holding an anchor closes on it; between
    /// anchors the close is the straight line plus a wiggle of up to <paramref name="noisePct"/>
    /// percent that fades to nothing at the anchors. Volume scatters around <paramref name="volume"/>.</summary>
    public static List<OhlcBar> Bars(
        IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> slots,
        IReadOnlyList<(DateTimeOffset At, decimal Price)> anchors,
        int seed, decimal noisePct, IReadOnlyList<Band> bands, decimal volume)
    {
        var rnd = new Random(seed);
        var pins = anchors.OrderBy(a => a.At).ToList();
        var bars = new List<OhlcBar>(slots.Count);
        decimal? prev = null;
        var wiggle = 0.0;
        foreach (var (start, end) in slots)
        {
            // A smoothed random wiggle in [-1, 1].
            wiggle = Math.Clamp(wiggle * 0.7 + (rnd.NextDouble() * 2 - 1) * 0.6, -1, 1);
            var inSlot = pins.Where(a => a.At >= start && a.At < end).ToList();
            decimal close;
            if (inSlot.Count > 0)
                close = inSlot[^1].Price;
            else
            {
                var (line, fade) = Line(pins, start);
                close = line * (1m + noisePct / 100m * (decimal)(wiggle * fade));
            }
            var open = prev ?? close;
            var reach = noisePct / 200m;
            var high = Math.Max(open, close) * (1m + reach * (decimal)rnd.NextDouble());
            var low = Math.Min(open, close) * (1m - reach * (decimal)rnd.NextDouble());
            foreach (var band in bands.Where(b => start >= b.From && start < b.To))
            {
                var (lo, hi) = (Math.Min(band.Low, band.High), Math.Max(band.Low, band.High));
                open = Math.Clamp(open, lo, hi);
                close = Math.Clamp(close, lo, hi);
                high = Math.Clamp(high, lo, hi);
                low = Math.Clamp(low, lo, hi);
            }
            var vol = Math.Round(volume * (0.5m + (decimal)rnd.NextDouble()));
            bars.Add(new OhlcBar(start, Math.Round(open, 4), Math.Round(high, 4), Math.Round(low, 4), Math.Round(close, 4), vol, null));
            prev = close;
        }
        return bars;
    }

    /// <summary>The anchor line at a time and how far the wiggle may go there (0 at an anchor,
    /// 1 midway); flat before the first and after the last anchor.</summary>
    private static (decimal Price, double Fade) Line(List<(DateTimeOffset At, decimal Price)> pins, DateTimeOffset t)
    {
        if (pins.Count == 0) return (0m, 0);
        if (t <= pins[0].At) return (pins[0].Price, 1);
        for (var i = 1; i < pins.Count; i++)
        {
            if (t > pins[i].At) continue;
            var (a, b) = (pins[i - 1], pins[i]);
            var span = (b.At - a.At).TotalSeconds;
            var f = span <= 0 ? 1.0 : (t - a.At).TotalSeconds / span;
            return (a.Price + (b.Price - a.Price) * (decimal)f, Math.Sin(Math.PI * f));
        }
        return (pins[^1].Price, 1);
    }
}
