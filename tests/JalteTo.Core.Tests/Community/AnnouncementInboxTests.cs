/*
 * Checks that Merge drops retired announcements together with their read marks, and that Visible
 * shows only the items open to a plan: pinned first, then newest first.
 */
using JalteTo.Core.Community;

namespace JalteTo.Core.Tests.Community;

public class AnnouncementInboxTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    private static Announcement Item(string id, int hoursAgo, bool pinned = false, string plans = "", DateTimeOffset? retired = null) =>
        new() { Id = id, CreatedUtc = Now.AddHours(-hoursAgo), Pinned = pinned, Plans = plans, BelowVersion = "", RetiredUtc = retired };

    [Fact]
    public void Merge_drops_retired_items_and_their_read_marks_and_Visible_gates_by_plan_pinned_first()
    {
        var inbox = new AnnouncementInbox();
        inbox.Merge([Item("a", 5), Item("b", 1), Item("c", 9, pinned: true), Item("d", 2, plans: "floor")], Now);
        inbox.Read.Add("b");
        // Merging only "b" with a retired time a minute ago removes it and clears "b" from Read.
        // Items a, c and d from the first merge stay.
        inbox.Merge([Item("b", 1, retired: Now.AddMinutes(-1))], Now);

        Assert.Empty(inbox.Read);
        Assert.Equal(["c", "a"], inbox.Visible("1.0.0", "focus", Now).Select(a => a.Id));
        // For "floor", d (2h old) appears between the pinned c and the older a (5h).
        Assert.Equal(["c", "d", "a"], inbox.Visible("1.0.0", "floor", Now).Select(a => a.Id));
    }
}
