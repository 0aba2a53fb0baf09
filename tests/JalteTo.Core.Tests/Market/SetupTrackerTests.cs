using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class SetupTrackerTests
{
    [Fact]
    public void A_matching_card_records_a_hit_that_resolves_when_the_target_is_crossed()
    {
        var book = new SetupBook
        {
            Setups =
            {
                new SetupDefinition
                {
                    Id = "s1", Name = "Reclaim", Conditions = ["bb_bull", "en_bull"], Direction = SetupDirection.Up,
                    ExpectedMovePct = 1m, FailurePct = 0.5m, EvaluationPeriod = SetupEvalPeriod.Hour1,
                },
            },
        };
        var t0 = new DateTimeOffset(2026, 3, 10, 15, 0, 0, TimeSpan.Zero);
        var close = t0.AddHours(5);
        var tracker = new SetupTracker();
        IReadOnlySet<string> on = new HashSet<string> { "bb_bull", "en_bull", "vs_spike" };

        // First sync has both conditions on, so it fires at 50. vs_spike is extra and does not
        // block the match.
        tracker.Sync([("ABC", 50m, on)], book, t0, sessionClose: close);
        // en_bull drops out here, but the hit from the first sync stays pending.
        tracker.Sync([("ABC", 50m, new HashSet<string> { "bb_bull" })], book, t0.AddMinutes(1), sessionClose: close);
        // 50.6 is +1.2% from the 50 trigger, past the 1% target and within the hour.
        tracker.Sync([("ABC", 50.6m, on)], book, t0.AddMinutes(5), sessionClose: close);

        var hit = Assert.Single(tracker.Hits);
        Assert.Equal(SetupStatus.Hit, hit.Status);
        Assert.Equal(50m, hit.TriggerPrice);
        Assert.Equal("BB bull break EN bull", hit.Tags);
    }

    [Theory]
    [InlineData("2,25", false, 0)]
    [InlineData("1,000", true, 1000)]
    [InlineData(" 2.25 %", true, 2.25)]
    public void A_typed_move_reads_the_comma_only_as_a_thousands_mark(string text, bool ok, decimal pct)
    {
        // "2,25" fails because the comma is never a decimal point. A stray space or percent sign
        // is ignored.
        Assert.Equal((ok, pct), (SetupTarget.TryParseMove(text, out var read), read));
    }
}
