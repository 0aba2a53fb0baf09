/*
 * Pins down community rules that are pure functions: feed ordering by cursor time, which rooms
 * each membership tier opens, username checks and promo-claim checks. Each test calls one static
 * rule and compares its output with a fixed expected value, so the tests share no state.
 */
using JalteTo.Core.Community;

namespace JalteTo.Core.Tests.Community;

public class FeedAndMembershipTests
{
    /// <summary>
    /// A fixed base time keeps every cursor the same from run to run.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 14, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// An unknown sort name such as "bogus" gives the same order as "newest".
    /// </summary>
    [Theory]
    [InlineData("newest", "e,d,c,b,a")]
    [InlineData("oldest", "a,b,c,d,e")]
    [InlineData("bogus", "e,d,c,b,a")]
    public void The_feed_is_ordered_by_cursor_time_whatever_order_it_arrived_in(string sort, string expected)
    {
        // Items arrive shuffled. Each id's letter offset from 'a' becomes minutes after T0, so "a"
        // sits at T0 and "e" at T0 plus 4 minutes, and the cursor is made from that time together
        // with the id.
        var items = new[] { "c", "a", "e", "b", "d" }.Select(id =>
            new FeedItem { Id = id, Cursor = FeedRules.MakeCursor(T0.AddMinutes(id[0] - 'a'), id) });

        Assert.Equal(expected, string.Join(",", DiscussionSort.Apply(items, sort).Select(i => i.Id)));
    }

    [Theory]
    [InlineData("Member", false, false)]
    [InlineData("Contributor", true, false)]
    [InlineData("Mentor", true, true)]
    public void Rooms_open_by_tier(string tier, bool strategy, bool proLab)
    {
        // Every tier must include general. Strategy opens from Contributor upward, and prolab only
        // at Mentor.
        var keys = CommunityRooms.For(tier).Select(r => r.Key).ToList();
        Assert.Contains("general", keys);
        Assert.Equal(strategy, keys.Contains("strategy"));
        Assert.Equal(proLab, keys.Contains("prolab"));
    }

    [Theory]
    [InlineData("trader_joe", null)]
    [InlineData("jo", "Use at least 3 characters.")]
    [InlineData("9lives", "Start with a letter; then letters, numbers or _ only.")]
    [InlineData("Admin_Joe", "That name is reserved.")]
    public void Usernames_are_checked_before_the_server_is_asked(string name, string? problem) =>
        Assert.Equal(problem, UsernameRules.Problem(name));

    /// <summary>
    /// The x platform needs a link while email does not, and an unknown platform gets its own
    /// message even with a valid description.
    /// </summary>
    [Theory]
    [InlineData("x", "Posted a chart walk-through", "", "Paste the link to your X (Twitter) post so it can be checked.")]
    [InlineData("x", "Posted a chart walk-through", "x.com/me/status/1", null)]
    [InlineData("email", "Emailed my trading group", "", null)]
    [InlineData("nowhere", "Posted a chart walk-through", "", "Pick where you promoted JalteTo.")]
    public void Promo_claims_need_a_description_and_a_link_where_the_platform_has_one(string platform, string description, string link, string? problem) =>
        Assert.Equal(problem, PromoRules.Problem(platform, description, link));
}
