using System.Globalization;
using System.Runtime.CompilerServices;
using JalteTo.Core.Files;

namespace JalteTo.Core.Swing;

/// <summary>A value area over a window of 1h bars: low edge, point of control, high edge.</summary>
internal sealed class SwingValueArea
{
    public decimal Val { get; init; }
    public decimal Poc { get; init; }
    public decimal Vah { get; init; }
}

/// <summary>
/// One owner of raw indicator compute for a series. Every indicator series is computed once per
/// key and kept as long as the series lives; callers with the same series share the same arrays.
/// </summary>
internal sealed class SwingCalc
{
    private readonly SwingSeries _s;
    private readonly Dictionary<string, object> _items = new(StringComparer.Ordinal);

    private SwingCalc(SwingSeries s) => _s = s;

    /// <summary>One cache per series, held for as long as the series is alive.</summary>
    public static SwingCalc Of(SwingSeries s) => Table.GetValue(s, static x => new SwingCalc(x));
    /// <summary>
    /// Entries are weak on the series, so a cache goes away with its series and never keeps it
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SwingSeries, SwingCalc> Table = new();

    /// <summary>
    /// Look-up and store are locked separately, so two threads missing the same key may both run
    /// make; the first store wins and every caller returns that stored value.
    /// </summary>
    private T Get<T>(string key, Func<T> make) where T : class
    {
        // A stored value of another type under the key counts as a miss and gets replaced.
        lock (_items) { if (_items.TryGetValue(key, out var o) && o is T t) return t; }
        var v = make();
        lock (_items)
        {
            if (_items.TryGetValue(key, out var e) && e is T et) return et;
            _items[key] = v;
        }
        return v;
    }

    /// <summary>
    /// Key is kind|tf|n, for example "sma|" + tf + "|20"; entries without a period use n = 0.
    /// </summary>
    private static string K(string kind, SwingTf tf, int n = 0) =>
        kind + "|" + tf + "|" + n.ToString(CultureInfo.InvariantCulture);

    /// <summary>One close per bar in <paramref name="tf"/>'s series.</summary>
    public decimal[] Closes(SwingTf tf) => Get(K("c", tf), () => _s.Bars(tf).Select(b => b.Close).ToArray());
    public decimal[] Volumes(SwingTf tf) => Get(K("v", tf), () => _s.Bars(tf).Select(b => b.Volume).ToArray());

    public decimal?[] Sma(SwingTf tf, int n) =>
        Get(K("sma", tf, n), () => SwingMath.Sma(Closes(tf), n));

    public decimal?[] Rsi(SwingTf tf, int n) =>
        Get(K("rsi", tf, n), () => SwingMath.Rsi(_s.Bars(tf), n));

    public decimal?[] Atr(SwingTf tf, int n) =>
        Get(K("atr", tf, n), () => SwingMath.Atr(_s.Bars(tf), n));

    /// <summary>ADX with period 14.</summary>
    public decimal?[] Adx(SwingTf tf) =>
        Get(K("adx", tf, 14), () => SwingMath.Adx(_s.Bars(tf)).Adx);

    public decimal?[] MacdLine(SwingTf tf) =>
        Get(K("macd", tf), () => SwingMath.Macd(_s.Bars(tf)).Line);

    public decimal?[] MacdSignal(SwingTf tf) =>
        Get(K("macds", tf), () => SwingMath.Macd(_s.Bars(tf)).Signal);

    public decimal?[] BbWidth(SwingTf tf) =>
        Get(K("bbw", tf, 20), () => SwingMath.BbWidth(_s.Bars(tf)));

    public decimal[] Obv(SwingTf tf) =>
        Get(K("obv", tf), () => SwingMath.Obv(_s.Bars(tf)));

    /// <summary>ATR(14) as a percent of the close.</summary>
    public decimal?[] AtrPct(SwingTf tf) =>
        Get(K("atrpct", tf), () =>
        {
            // A bar with no ATR or a close of zero or below stays null. Example: ATR 2 at close 50
            // gives 4%.
            var atr = Atr(tf, 14); var closes = Closes(tf);
            var o = new decimal?[closes.Length];
            for (int i = 0; i < closes.Length && i < atr.Length; i++)
                o[i] = atr[i] is { } a && closes[i] > 0 ? a / closes[i] * 100m : null;
            return o;
        });

    /// <summary>A shared per-bar memo for a predicate, one dictionary per key.</summary>
    public Dictionary<int, bool?> Memo(string key) =>
        Get("m|" + key, () => new Dictionary<int, bool?>());

    /// <summary>Value areas already computed, by 1h bar index.</summary>
    private Dictionary<int, SwingValueArea?> ValueAreas =>
        Get("va", () => new Dictionary<int, SwingValueArea?>());

    public SwingValueArea? ValueAreaAt(int j)
    {
        // A cached null means no area can be made there, so the window is not rebuilt.
        lock (ValueAreas) if (ValueAreas.TryGetValue(j, out var cached)) return cached;

        var h2 = _s.H1;
        SwingValueArea? area = null;

        if (j >= 0 && j < h2.Count)
        {
            // Crypto trades around the clock: the window is the last five calendar days up to the
            // bar's close. Stocks use the last five trading dates.
            int start = j;
            if (_s.IsCrypto)
            {
                // Bars that open at or after close minus five days are in the window.
                var endOfWindow = _s.CloseTime(SwingTf.H1, h2[j]).AddDays(-5);
                while (start > 0 && h2[start - 1].Time >= endOfWindow) start--;
            }
            else
            {
                var days = new HashSet<DateOnly> { SwingDataEt.Date(h2[j].Time) };
                // Walk back until a sixth distinct date would start; all bars of the five dates,
                // j's own included, stay in.
                for (; start > 0; start--)
                {
                    var d = SwingDataEt.Date(h2[start - 1].Time);
                    if (days.Contains(d)) continue;
                    if (days.Count >= 5) break;
                    days.Add(d);
                }
            }

            // Fewer than 10 bars gives no area, and that null is cached as well.
            if (j - start + 1 >= 10)       // tiny window → skip (defensive)
            {
                var win = new List<OhlcBar>(j - start + 1);
                for (int i = start; i <= j; i++) win.Add(h2[i]);
                var vaArea = SwingMath.ValueArea(win);
                // The first, second and third items map to Val, Poc and Vah in that order.
                if (vaArea is { } t) area = new SwingValueArea { Val = t.Item1, Poc = t.Item2, Vah = t.Item3 };
            }
        }

        // Two callers may compute the same index at once; the later write stands.
        lock (ValueAreas) ValueAreas[j] = area;
        return area;
    }
}
