/*
 * Computes technical indicator series from price lists or OHLC bars with static methods that share
 * no state. Most results are arrays aligned to the input index, with null wherever a value is not
 * yet defined. Ema feeds Macd, which runs it on closes and then on the compacted MACD line.
 * TrueRange feeds both Atr and Adx, and Rsi, Atr and Adx use Wilder smoothing. ValueArea instead
 * returns one price band from a 50-bin volume histogram.
 */
using System;
using System.Collections.Generic;
using JalteTo.Core.Files;

namespace JalteTo.Core.Swing;

/// <summary>Reine, busfreie Swing-Indikator-Mathematik — alle Reihen werden vom Bar-Offset 0 berechnet.</summary>
public static class SwingMath
{
    /// <summary>
    /// Keeps a running window sum by adding the new value and dropping the one n places back. For
    /// n=3 and 1,2,3,4, o[2]=2 and o[3]=3; n&lt;=0 leaves every slot null.
    /// </summary>
    public static decimal?[] Sma(IReadOnlyList<decimal> v, int n)
    {
        var o = new decimal?[v.Count];
        if (n <= 0) return o;
        decimal s = 0;
        for (int i = 0; i < v.Count; i++)
        {
            s += v[i];
            if (i >= n) s -= v[i - n];
            if (i >= n - 1) o[i] = s / n;
        }
        return o;
    }

    public static decimal?[] Ema(IReadOnlyList<decimal> v, int n)
    {
        var o = new decimal?[v.Count];
        // The seed is the plain mean of the first n values at index n-1, then k=2/(n+1) (n=3 gives
        // 0.5). Fewer than n values leaves every slot null.
        if (n <= 0 || v.Count < n) return o;
        decimal s = 0;
        for (int i = 0; i < n; i++) s += v[i];
        decimal k = 2m / (n + 1), ema = s / n;
        o[n - 1] = ema;
        for (int i = n; i < v.Count; i++) { ema = (v[i] - ema) * k + ema; o[i] = ema; }
        return o;
    }

    /// <summary>RSI nach Wilder (Default 14).</summary>
    public static decimal?[] Rsi(IReadOnlyList<OhlcBar> bars, int n = 14)
    {
        var o = new decimal?[bars.Count];
        // The first RSI needs n price differences, so it lands at index n and requires at least
        // n+1 bars.
        if (n <= 0 || bars.Count <= n) return o;
        decimal gainSum = 0, lossSum = 0;
        for (int i = 1; i <= n; i++)
        {
            decimal diff = bars[i].Close - bars[i - 1].Close;
            if (diff > 0) gainSum += diff; else lossSum -= diff;
        }
        // Converts the seed sums to averages; later steps use Wilder smoothing, new =
        // (old*(n-1)+x)/n.
        gainSum /= n; lossSum /= n;
        o[n] = RsiOf(gainSum, lossSum);
        for (int i = n + 1; i < bars.Count; i++)
        {
            decimal diff = bars[i].Close - bars[i - 1].Close;
            decimal gain = diff > 0 ? diff : 0, loss = diff < 0 ? -diff : 0;
            gainSum = (gainSum * (n - 1) + gain) / n;
            lossSum = (lossSum * (n - 1) + loss) / n;
            o[i] = RsiOf(gainSum, lossSum);
        }
        return o;
    }

    private static decimal RsiOf(decimal gain, decimal loss)
    {
        // With no losses the result is 100 if there were gains and 50 if flat. Gain 2 and loss 1
        // gives 100-100/3 ≈ 66.67.
        if (loss == 0) return gain == 0 ? 50 : 100;
        return 100m - 100m / (1m + gain / loss);
    }

    /// <summary>
    /// Bar 0 has no previous close, so only High-Low counts. H=10, L=8 and prior close 12 gives
    /// max(2,2,4)=4.
    /// </summary>
    private static decimal TrueRange(IReadOnlyList<OhlcBar> bars, int i)
    {
        var b = bars[i];
        decimal range = b.High - b.Low;
        if (i == 0) return range;
        decimal prev = bars[i - 1].Close;
        decimal a = Math.Abs(b.High - prev), c = Math.Abs(b.Low - prev);
        return Math.Max(range, Math.Max(a, c));
    }

    /// <summary>ATR nach Wilder (Default 14).</summary>
    public static decimal?[] Atr(IReadOnlyList<OhlcBar> bars, int n = 14)
    {
        var o = new decimal?[bars.Count];
        if (n <= 0 || bars.Count < n) return o;
        decimal s = 0;
        for (int i = 0; i < n; i++) s += TrueRange(bars, i);
        decimal atr = s / n;
        o[n - 1] = atr;
        for (int i = n; i < bars.Count; i++) { atr = (atr * (n - 1) + TrueRange(bars, i)) / n; o[i] = atr; }
        return o;
    }

    /// <summary>ADX (Wilder-geglaettet, Default 14): (ADX, +DI, -DI). Warmup ~2n.</summary>
    public static (decimal?[] Adx, decimal?[] Plus, decimal?[] Minus) Adx(IReadOnlyList<OhlcBar> bars, int n = 14)
    {
        int c = bars.Count;
        var adx = new decimal?[c]; var plus = new decimal?[c]; var minus = new decimal?[c];
        if (n <= 0 || c <= n) return (adx, plus, minus);
        decimal tr = 0, pdm = 0, mdm = 0;
        var dx = new decimal?[c];
        for (int i = 1; i < c; i++)
        {
            decimal up = bars[i].High - bars[i - 1].High, dn = bars[i - 1].Low - bars[i].Low;
            // Only the larger of the up and down moves counts as directional movement, and only
            // when it is positive.
            decimal p = up > dn && up > 0 ? up : 0;
            decimal m = dn > up && dn > 0 ? dn : 0;
            decimal r = TrueRange(bars, i);
            // Bars 1..n are summed and the first DI appears at i=n. After that the sums decay by
            // 1/n and the new value is added; they stay sums, which cancels in the DI ratios.
            if (i <= n) { tr += r; pdm += p; mdm += m; if (i < n) continue; }
            else { tr = tr - tr / n + r; pdm = pdm - pdm / n + p; mdm = mdm - mdm / n + m; }
            // A zero true-range sum leaves DI and DX null for that bar.
            if (tr <= 0) continue;
            decimal pdi = 100m * pdm / tr, mdi = 100m * mdm / tr;
            plus[i] = pdi; minus[i] = mdi;
            dx[i] = pdi + mdi == 0 ? 0 : 100m * Math.Abs(pdi - mdi) / (pdi + mdi);
        }
        // ADX = Wilder-Mittel der DX (beginnend ab 2n)
        decimal? prev = null; decimal seed = 0; int cnt = 0;
        for (int i = n; i < c; i++)
        {
            if (dx[i] is not decimal d) continue;
            // ADX is seeded with the mean of the first n non-null DX values, so without gaps it
            // starts at index 2n-1.
            if (prev == null) { seed += d; cnt++; if (cnt == n) { prev = seed / n; adx[i] = prev; } }
            else { prev = (prev.Value * (n - 1) + d) / n; adx[i] = prev; }
        }
        return (adx, plus, minus);
    }

    /// <summary>MACD (12/26/9 Default): (MACD-Linie, Signal-Linie).</summary>
    public static (decimal?[] Line, decimal?[] Signal) Macd(IReadOnlyList<OhlcBar> bars, int fast = 12, int slow = 26, int signal = 9)
    {
        int c = bars.Count;
        var macd = new decimal?[c]; var sig = new decimal?[c];
        var closes = Closes(bars);
        var f = Ema(closes, fast); var sl = Ema(closes, slow);
        var line = new List<decimal>(); var idx = new List<int>();
        for (int i = 0; i < c; i++)
        {
            // The line exists only where both EMAs do. With defaults that is from index 25.
            if (f[i] is not decimal a || sl[i] is not decimal b) continue;
            macd[i] = a - b; line.Add(a - b); idx.Add(i);
        }
        // The compacted line keeps nulls out of the signal EMA, and idx maps each entry back to
        // its bar; with defaults the signal starts at index 33.
        var s = Ema(line, signal);
        for (int i = 0; i < s.Length; i++) sig[idx[i]] = s[i];
        return (macd, sig);
    }

    /// <summary>Relative Bollinger-Bandbreite: (Oberes − Unteres) / Mittleres.</summary>
    public static decimal?[] BbWidth(IReadOnlyList<OhlcBar> bars, int n = 20, decimal k = 2m)
    {
        var o = new decimal?[bars.Count];
        if (n <= 0 || bars.Count < n) return o;
        // Each window recomputes the mean and the population deviation, dividing by n. The band
        // width (mid+k·sd)-(mid-k·sd) over mid reduces to 2k·sd/mid, so sd 1, mid 100 and k 2
        // gives 0.04.
        for (int i = n - 1; i < bars.Count; i++)
        {
            decimal sum = 0;
            for (int j = i - n + 1; j <= i; j++) sum += bars[j].Close;
            decimal mid = sum / n;
            if (mid == 0) continue;
            double var = 0;
            for (int j = i - n + 1; j <= i; j++) { double dd = (double)(bars[j].Close - mid); var += dd * dd; }
            double sd = Math.Sqrt(var / n);
            if (double.IsNaN(sd) || double.IsInfinity(sd)) continue;
            o[i] = 2m * k * (decimal)sd / mid;
        }
        return o;
    }

    /// <summary>On-Balance-Volume (kumulativ, Start 0).</summary>
    public static decimal[] Obv(IReadOnlyList<OhlcBar> bars)
    {
        var o = new decimal[bars.Count];
        decimal s = 0;
        // o[0] stays 0, and an unchanged close carries the total forward.
        for (int i = 1; i < bars.Count; i++)
        {
            if (bars[i].Close > bars[i - 1].Close) s += bars[i].Volume;
            else if (bars[i].Close < bars[i - 1].Close) s -= bars[i].Volume;
            o[i] = s;
        }
        return o;
    }

    /// <summary>Volumenprofil VAL/POC/VAH ueber die komplette Bar-Liste:
    /// 50 Bins von Min(Low)..Max(High); jede Bar wird mit ihrem Volumen dem Bin
    /// ihres TYPICAL PRICE ((H+L+C)/3) zugeschlagen (Gesamtvolumen 0 → jede Bar
    /// zaehlt 1). Dann 70%-Expansion ab dem POC (die benachbarte Richtung mit
    /// groesserem Volumen zuerst). POC = Mitte des staerksten Bins.</summary>
    public static (decimal val, decimal poc, decimal vah)? ValueArea(IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count == 0) return null;
        decimal min = decimal.MaxValue, max = decimal.MinValue, total = 0;
        // Volumes of zero or below do not add to the total.
        foreach (var b in bars) { if (b.Low < min) min = b.Low; if (b.High > max) max = b.High; if (b.Volume > 0) total += b.Volume; }
        // Equal prices would give a zero bin width, so all three results collapse to that price.
        if (max <= min) return (min, min, min); // alle Preise identisch
        const int bins = 50;
        decimal binW = (max - min) / bins;
        var vol = new decimal[bins];
        bool allZero = total <= 0;
        // The total is rebuilt from the weights actually binned, so the 70% target matches the
        // histogram.
        total = 0;
        foreach (var b in bars)
        {
            int idx = (int)Math.Floor(((b.High + b.Low + b.Close) / 3m - min) / binW);
            // A typical price equal to max computes index 50, which the clamp moves into the last
            // bin.
            idx = Math.Clamp(idx, 0, bins - 1);
            decimal v = allZero ? 1m : (b.Volume > 0 ? b.Volume : 0m);
            vol[idx] += v; total += v;
        }
        int poc = 0;
        // On equal volume the lower bin stays POC.
        for (int i = 1; i < bins; i++) if (vol[i] > vol[poc]) poc = i;
        int lo = poc, hi = poc;
        decimal covered = vol[poc], need = total * 0.7m;
        while (covered < need && (lo > 0 || hi < bins - 1))
        {
            // An exhausted side scores -1 so the other side is taken; ties grow upward. The loop
            // ends at 70% coverage or when all bins are included.
            decimal dn = lo > 0 ? vol[lo - 1] : -1m, up = hi < bins - 1 ? vol[hi + 1] : -1m;
            if (up >= dn) { hi++; covered += vol[hi]; }
            else { lo--; covered += vol[lo]; }
        }
        // Returns the lower edge of bin lo, the centre of the POC bin and the upper edge of bin
        // hi. With min 0, max 50 and POC bin 10, POC is 10.5.
        return (min + lo * binW, min + (poc + 0.5m) * binW, min + (hi + 1) * binW);
    }

    private static List<decimal> Closes(IReadOnlyList<OhlcBar> bars)
    { var l = new List<decimal>(bars.Count); foreach (var b in bars) l.Add(b.Close); return l; }
}
