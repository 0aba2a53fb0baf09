/*
 * Checks how a delta read of minute bars merges into the bars already held, and when the merge
 * reports a change.
 */
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class QuoteBarMergeTests
{
    private static readonly DateTimeOffset Open = new(2026, 3, 2, 14, 30, 0, TimeSpan.Zero);

    private static OhlcBar Bar(int minute, decimal volume) => new(Open.AddMinutes(minute), 10m, 11m, 9m, 10.5m, volume);

    [Fact]
    public void Delta_read_adds_new_slots_replaces_changed_ones_and_ignores_bars_before_the_floor()
    {
        OhlcBar[] held = [Bar(1, 100), Bar(2, 100)];
        // Incoming bars 0 and 1 start before the floor at 1 min 40 s and are ignored, while the
        // held bar 1 stays. Bar 2's volume goes from 100 to 150, which is one replace. Bar 3 is
        // new, which is one add.
        var merged = IntradayBarMerge.Merge(held, [Bar(0, 5), Bar(1, 100), Bar(2, 150), Bar(3, 80)], Open.AddMinutes(1).AddSeconds(40));

        Assert.True(merged.Changed);
        Assert.Equal((1, 1), (merged.Added, merged.Replaced));
        Assert.Equal([100m, 150m, 80m], merged.Bars.Select(b => b.Volume));
        // An identical bar with no floor changes nothing.
        Assert.False(IntradayBarMerge.Merge(held, [Bar(2, 100)], null).Changed);
    }
}
