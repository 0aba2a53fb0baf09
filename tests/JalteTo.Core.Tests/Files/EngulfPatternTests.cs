/*
 * Tests the engulf pattern on synthetic five-minute bars: a down bar, a bullish engulf with volume
 * 200 and high 10.35, optional quiet bars, then a break bar and a follow-up bar whose volumes
 * vary. The second test feeds an earlier result and gates back in, to show that a wash clears the
 * pattern and the same engulf does not start it again.
 */
using JalteTo.Core.Files;

namespace JalteTo.Core.Tests.Files;

public class EngulfPatternTests
{
    private static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 30, 0, TimeSpan.FromHours(-5));

    /// <summary>
    /// vol3 and vol4 are the volumes of the break bar and the follow-up bar. quiet inserts flat
    /// bars of volume 100 between the engulf and the break.
    /// </summary>
    private static List<OhlcBar> Bars(decimal vol3, decimal vol4, int quiet)
    {
        var bars = new List<OhlcBar>
        {
            new(T0, 10.2m, 10.25m, 10.1m, 10.15m, 100, null),
            new(T0, 10.1m, 10.15m, 9.75m, 9.8m, 100, null),   // down bar
            new(T0, 9.7m, 10.35m, 9.65m, 10.3m, 200, null),   // bullish engulf, high 10.35
        };
        for (int i = 0; i < quiet; i++) bars.Add(new(T0, 10.0m, 10.1m, 9.9m, 10.0m, 100, null));
        bars.Add(new(T0, 10.3m, 10.55m, 10.3m, 10.5m, vol3, null));   // closes through the engulf high
        bars.Add(new(T0, 10.5m, 10.65m, 10.45m, 10.6m, vol4, null));
        // Every bar is created at T0 and then restamped five minutes apart by its index.
        return bars.Select((b, i) => b with { Time = T0.AddMinutes(5 * i) }).ToList();
    }

    [Theory]
    [InlineData(300, 260, 0, PatternPhase.SetupComplete, "#77DD77")]
    [InlineData(300, 200, 0, PatternPhase.SetupWaiting, "#D3D3D3")]
    [InlineData(200, 200, 0, PatternPhase.EngulfDetected, "#D3D3D3")]
    [InlineData(300, 260, 13, PatternPhase.None, "#D3D3D3")]
    public void Breaks_on_heavy_volume_advance_the_pattern_until_it_times_out(int vol3, int vol4, int quiet, PatternPhase expected, string p2Fill)
    {
        // With the engulf at 200, a break at 300 with follow-up 260 completes the setup and
        // follow-up 200 leaves it waiting. A break at 200 stays at detection, and 13 quiet bars
        // push the break too late, so the phase returns to None.
        var pills = EngulfPattern.Evaluate(Bars(vol3, vol4, quiet));

        Assert.Equal(expected, pills.Phase);
        Assert.Equal(p2Fill, pills.P2Fill);
        if (expected != PatternPhase.None) Assert.Equal(EngulfSide.Bullish, pills.Side);
    }

    [Fact]
    public void A_wash_clears_the_pattern_and_the_same_engulf_does_not_re_arm()
    {
        var bars = Bars(300, 260, 0);
        var live = EngulfPattern.Evaluate(bars);

        // Passing the live result with PatternGates(false, true) drops it to None. Feeding that
        // result back keeps None even though the bars still hold the same engulf.
        var gated = EngulfPattern.Evaluate(bars, live, new PatternGates(false, true));
        var next = EngulfPattern.Evaluate(bars, gated);

        Assert.Equal(PatternPhase.SetupComplete, live.Phase);
        Assert.Equal(PatternPhase.None, gated.Phase);
        Assert.Equal(PatternPhase.None, next.Phase);
    }
}
