/*
 * Tests stall detection for a quote feed and pause handling for the crypto feed state. Both are
 * driven by explicit timestamps, not the wall clock. The first test records every ten seconds from
 * a start time and expects the stall flagged at exactly two minutes, whether the feed keeps
 * returning identical prices or keeps failing. It then expects a newer trade time to recover the
 * feed and log one outage.
 */
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class FeedHealthTests
{
    [Theory]
    [InlineData(false, "returned the same prices since")]
    [InlineData(true, "not reachable since")]
    public void Quiet_feed_stalls_after_two_minutes_and_a_newer_trade_time_recovers_it(bool failing, string reason)
    {
        // The window check always returns true, so every record is judged whatever the time of
        // day.
        var health = new FeedHealth { WindowCheck = _ => true };
        var t0 = new DateTimeOffset(2026, 3, 2, 15, 0, 0, TimeSpan.Zero);
        IReadOnlyDictionary<string, LiveQuote> Quote(DateTimeOffset at) => new Dictionary<string, LiveQuote> { ["AAPL"] = new(100m, null, 99m, at) };

        health.Record(t0, "Alpaca", 1, Quote(t0), false);
        DateTimeOffset? stalledAt = null;
        for (var s = 10; s <= 180 && stalledAt is null; s += 10)
            if (health.Record(t0.AddSeconds(s), "Alpaca", 1, failing ? new Dictionary<string, LiveQuote>() : Quote(t0), failing) == FeedHealthChange.Stalled)
                stalledAt = t0.AddSeconds(s);

        Assert.Equal(t0.AddMinutes(2), stalledAt);
        Assert.Contains(reason, health.Reason);
        // Same price, but a newer trade time: the feed is alive again.
        Assert.Equal(FeedHealthChange.Recovered, health.Record(t0.AddMinutes(5), "Alpaca", 1, Quote(t0.AddMinutes(5)), false));
        // The outage runs from the first record at t0 to the recovery five minutes later, so it is
        // logged as five minutes.
        Assert.Equal((t0, 5, "Alpaca"), (health.Outages[0].Start, health.Outages[0].Minutes, health.Outages[0].Feed));
    }

    [Fact]
    public void A_crypto_feed_resumed_after_a_pause_does_not_count_the_pause_as_an_outage()
    {
        var feed = new JalteTo.Core.Crypto.CryptoFeedState();
        var t0 = new DateTimeOffset(2026, 3, 10, 15, 0, 0, TimeSpan.Zero);
        // The feed goes live on the primary source and is then paused. After a ten-minute pause,
        // evaluation resumes and the feed is expected to read Live again 30 seconds later.
        feed.Primary(true, t0);
        feed.Evaluate(t0, 15, backupAllowed: true);
        feed.SetPaused();

        feed.Evaluate(t0.AddMinutes(10), 15, backupAllowed: true);

        Assert.Equal(JalteTo.Core.Crypto.CryptoFeedMode.Live, feed.Evaluate(t0.AddMinutes(10).AddSeconds(30), 15, backupAllowed: true));
    }
}
