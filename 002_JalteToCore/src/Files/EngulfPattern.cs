using JalteTo.Core.Settings;

namespace JalteTo.Core.Files;

/// <summary>
/// The engulf pattern on session-slice bars. EN: a bar whose body wraps the prior, opposite body.
/// P1 and P2: later closes through the engulf high (bull) or low (bear) on at least 1.25× the
/// engulf bar's volume; weaker breaks leave P1 waiting (yellow). Without P2 the pattern clears after
/// <see cref="Th.EnTimeoutBars"/> bars. FR or wash gates clear it, and the engulf it held does not
/// re-arm.
/// </summary>
public static class EngulfPattern
{
    public const decimal StrongVolume = 1.25m;

    public static PatternPills Evaluate(IReadOnlyList<OhlcBar> bars, PatternPills? previous = null, PatternGates? gates = null)
    {
        var blocked = previous?.Blocked;
        if (gates is { FailedRetail: true } or { Wash: true })
            return PatternPills.Idle with
            {
                Blocked = bars.Count > 0 ? bars[^1].Time : blocked,
                Tip = gates.Value.Wash ? "Cleared by a wash; a new engulf is blocked." : "Cleared by failed retail.",
            };

        var state = PatternPills.Idle with { Blocked = blocked };
        int engulf = -1;
        for (int i = 1; i < bars.Count; i++)
        {
            if (state.Phase is PatternPhase.EngulfDetected or PatternPhase.SetupWaiting)
            {
                if (i - engulf > Th.EnTimeoutBars)
                {
                    state = PatternPills.Idle with { Blocked = blocked, Tip = "Timed out before P2." };
                    engulf = -1;
                }
                else
                {
                    var e = bars[engulf];
                    bool through = state.Side == EngulfSide.Bullish ? bars[i].Close > e.High : bars[i].Close < e.Low;
                    if (through && bars[i].Volume >= e.Volume * StrongVolume)
                        state = state with { Phase = state.Phase == PatternPhase.EngulfDetected ? PatternPhase.SetupWaiting : PatternPhase.SetupComplete };
                    continue;
                }
            }
            if (blocked is { } b && bars[i].Time <= b) continue;
            var side = SideOf(bars[i - 1], bars[i]);
            if (side != EngulfSide.None)
            {
                engulf = i;
                state = new PatternPills { Phase = PatternPhase.EngulfDetected, Side = side, EngulfAt = bars[i].Time, Blocked = blocked };
            }
        }
        return state.Phase == PatternPhase.None ? state : state with { Tip = TipFor(state) };
    }

    /// <summary>Bullish: a down bar then an up bar whose body covers it; bearish the other way.</summary>
    public static EngulfSide SideOf(OhlcBar prior, OhlcBar bar)
    {
        decimal pLo = Math.Min(prior.Open, prior.Close), pHi = Math.Max(prior.Open, prior.Close);
        decimal lo = Math.Min(bar.Open, bar.Close), hi = Math.Max(bar.Open, bar.Close);
        if (hi - lo <= pHi - pLo || lo > pLo || hi < pHi) return EngulfSide.None;
        if (prior.Close < prior.Open && bar.Close > bar.Open) return EngulfSide.Bullish;
        if (prior.Close > prior.Open && bar.Close < bar.Open) return EngulfSide.Bearish;
        return EngulfSide.None;
    }

    private static string TipFor(PatternPills p)
    {
        var side = p.Side == EngulfSide.Bullish ? "Bullish" : "Bearish";
        var at = p.EngulfAt is { } t ? " at " + t.ToString("HH:mm") : "";
        return p.Phase switch
        {
            PatternPhase.EngulfDetected => $"{side} engulf{at}. P1 waiting for a strong break.",
            PatternPhase.SetupWaiting => $"{side} engulf{at}. P1 confirmed; P2 waiting.",
            _ => $"{side} engulf{at}. P1 and P2 confirmed. Setup complete.",
        };
    }
}
