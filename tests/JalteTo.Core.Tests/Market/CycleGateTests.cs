/*
 * Checks the per-ticker cycle gate and the market-direction gate under a simulated clock scope
 * that supplies a fixed time, a market change percent and a cycle board. It also checks that
 * replay scopes nest and unwind. Each test opens its scope with a using statement or declaration,
 * so the scope is disposed when that block ends. The last test shows that disposal brings back the
 * outer scope and, at the outermost level, leaves no scope active.
 */
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

/// <summary>The cycle and market gates, fed through a replay scope so no live board state is touched.
/// SimClock is process-wide, so tests that open a scope share this collection.</summary>
[Collection("SimClock")]
public class CycleGateTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The case-insensitive comparer lets the lowercase "abc" row below find this entry. XYZ has no
    /// entry, so rows that use it cover a ticker the board doesn't hold.
    /// </summary>
    private static readonly Dictionary<string, CycleVerdict> Board = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ABC"] = new CycleVerdict { Long = 75, Short = 30, AgainstLong = false, AgainstShort = true },
    };

    /// <summary>
    /// The rows expect these results. No filter or Ignore passes even an unlisted ticker. Friendly
    /// passes ABC long (score 75 against 70) but not its short side or an unlisted ticker. MinScore
    /// 80 rejects the long 75. MaxScore 40 accepts the short 30. BearCycle rejects a zero
    /// direction.
    /// </summary>
    [Theory]
    [InlineData(null, 70, "ABC", 1, true)]
    [InlineData(CycleFilter.Ignore, 70, "XYZ", 1, true)]
    [InlineData(CycleFilter.Friendly, 70, "ABC", 1, true)]
    [InlineData(CycleFilter.Friendly, 70, "ABC", -1, false)]
    [InlineData(CycleFilter.Friendly, 70, "XYZ", 1, false)]
    [InlineData(CycleFilter.NotAgainst, 70, "ABC", -1, false)]
    [InlineData(CycleFilter.NotAgainst, 70, "ABC", 0, true)]
    [InlineData(CycleFilter.MinScore, 80, "abc", 1, false)]
    [InlineData(CycleFilter.MaxScore, 40, "ABC", -1, true)]
    [InlineData(CycleFilter.BearCycle, 70, "ABC", 0, false)]
    public void Cycle_gate_rules(CycleFilter? filter, int min, string ticker, int dir, bool allowed)
    {
        using var _ = SimClock.At(Now, null, Board);

        Assert.Equal(allowed, CycleBoard.Allows(filter, min, ticker, dir));
    }

    /// <summary>
    /// A null percent stands for no market reading, and only a null filter or Ignore still passes
    /// it. Up needs a strictly positive change: 0.0 fails.
    /// </summary>
    [Theory]
    [InlineData(null, -1.0, true)]
    [InlineData(MarketFilter.Ignore, null, true)]
    [InlineData(MarketFilter.Up, 0.4, true)]
    [InlineData(MarketFilter.Up, -0.2, false)]
    [InlineData(MarketFilter.Down, -0.2, true)]
    [InlineData(MarketFilter.Up, 0.0, false)]
    [InlineData(MarketFilter.Down, null, false)]
    public void Market_gate_rules(MarketFilter? filter, double? pct, bool allowed)
    {
        using var _ = SimClock.At(Now, (decimal?)pct, Board);

        Assert.Equal(allowed, MarketMood.Allows(filter));
    }

    [Fact]
    public void A_replay_scope_restores_the_outer_one_when_it_ends()
    {
        using (SimClock.At(Now, 1m, Board))
        {
            // The inner scope carries an empty board, so ABC has no score while it is open.
            using (SimClock.At(Now.AddMinutes(1), -1m, new Dictionary<string, CycleVerdict>()))
                Assert.Null(CycleBoard.ScoreFor("ABC", 1));
            // Once the inner scope ends, the outer +1 change and board are back: the direction
            // reads "up" and ABC's short score is 30.
            Assert.Equal("up", MarketMood.Direction);
            Assert.Equal(30, CycleBoard.ScoreFor("ABC", -1));
        }
        Assert.False(SimClock.Active);
    }
}
