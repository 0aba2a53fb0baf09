/*
 * Scores a short-horizon price move from recent bars. Momentum over the last eight closes is
 * scaled to the horizon, and a volatility term is added to it; the volatility comes from
 * SessionBars.Atr, or from a close-based standard deviation when Atr gives nothing positive. The
 * sum picks a label band, and SessionBars.RelVolume feeds the score. Returns null for fewer than
 * ten bars or a non-positive last close.
 */
using System;
using System.Collections.Generic;

namespace JalteTo.Core.Files;

public static class PredictedMove
{
    public static PredictedMoveResult? Evaluate(IReadOnlyList<OhlcBar> bars, int minutesAhead = 12)
    {
        if (bars.Count < 10) return null;
        var count = bars.Count;
        int basisLen = Math.Min(30, count);

        decimal current = bars[^1].Close;
        if (current <= 0m) return null;
        // With at least ten bars, this is the close seven bars before the last. Momentum is the
        // fractional change, so 102 over 100 gives 0.02.
        decimal baseline = bars[count - Math.Min(8, count)].Close;
        decimal momentum = baseline > 0m ? current / baseline - 1m : 0m;

        decimal atr = SessionBars.Atr(bars, 14) ?? default;
        // Fallback when Atr gives null or a non-positive value: the sample standard deviation of
        // the last closes, up to 30 of them, scaled by 1.3.
        if (atr <= 0m)
        {
            decimal mean = 0m;
            int basisStart = count - basisLen;
            for (int i = basisStart; i < count; i++) mean += bars[i].Close;
            mean /= basisLen;
            decimal variance = 0m;
            for (int i = basisStart; i < count; i++)
            {
                decimal d = bars[i].Close - mean;
                variance += d * d;
            }
            atr = basisLen > 1
                ? (decimal)Math.Sqrt((double)(variance / (basisLen - 1))) * 1.3m
                : current * 0.012m;
        }

        // Scales momentum by the horizon in five-minute units. The default of 12 gives 2.4, so
        // 0.02 becomes 0.048.
        decimal projectedDrift = momentum * (minutesAhead / 5m);
        // Never negative, so this term can only raise the projection. An ATR of 1 at price 100
        // adds 0.007.
        decimal sigmaPct = atr / current * 0.7m;
        decimal projected = projectedDrift + sigmaPct;

        decimal relVol = SessionBars.RelVolume(bars);
        // For example, momentum 0.02 with relative volume 1.5 and a projection above 0.012 scores
        // 0.07 + 1 + 1 = 2.07.
        decimal score = Math.Abs(momentum) * 3.5m
            + (relVol - 1m) * 2m
            + (Math.Abs(projected) > 0.012m ? 1m : 0m);

        string label, slot, glyph, color;
        // Bands are tested in order on the fraction, so 0.022 means 2.2 percent. Values from
        // -0.005 to 0.005 inclusive fall through to neutral.
        if      (projected >  0.022m) (label, slot, glyph, color) = ("strong_up",   "EP1", "🌟",  "#00FF44");
        else if (projected >  0.012m) (label, slot, glyph, color) = ("good_up",     "EP2", "🏹", "#00DD66");
        else if (projected >  0.005m) (label, slot, glyph, color) = ("mild_up",     "EP3", "🌱", "#77DD77");
        else if (projected < -0.022m) (label, slot, glyph, color) = ("strong_down", "EP1", "⛈️", "#FF5555");
        else if (projected < -0.012m) (label, slot, glyph, color) = ("good_down",   "EP1", "🧊",  "#FF6666");
        else if (projected < -0.005m) (label, slot, glyph, color) = ("mild_down",   "EP2", "🍁",  "#FFAAAA");
        else                          (label, slot, glyph, color) = ("neutral",     "EP3", "🌀",  "#888888");

        // ProjectedPct turns the fraction into a percent, and Score is rounded to two decimals.
        return new PredictedMoveResult(
            label,
            ProjectedPct: projected * 100m,
            Score:        Math.Round(score, 2),
            Slot:         slot,
            Glyph:        glyph,
            Color:        color);
    }
}
