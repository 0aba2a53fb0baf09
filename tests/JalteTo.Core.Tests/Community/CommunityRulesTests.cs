/*
 * Checks the community rule helpers. Announcements are checked for their text, links, version and
 * excerpt, and ticker chat messages are cleaned and checked. It also covers DM permissions and
 * pair keys, the daily share quota, and how shared threshold payloads are filtered. Problem
 * methods return null when the input passes, or else the message to show.
 */
using JalteTo.Core.Community;

namespace JalteTo.Core.Tests.Community;

public class CommunityRulesTests
{
    [Theory]
    [InlineData("Notice", "See [support](app://about/support).", null, null)]
    [InlineData("", "Body", null, "Add a title.")]
    [InlineData("Notice", "<b>bold</b>", null, "HTML isn't allowed. Use the toolbar (bold, lists, links) instead.")]
    [InlineData("Notice", "Go [here](javascript:void).", null, "This link isn't allowed: javascript:void (use https:// or an app:// link).")]
    [InlineData("Notice", "Body", "one", "\"Only versions below\" must look like 1.3.2.")]
    public void Announcement_posts_are_checked_for_title_html_links_and_version(string title, string body, string? below, string? problem) =>
        Assert.Equal(problem, AnnouncementRules.Problem(title, body, below));

    /// <summary>
    /// The excerpt joins paragraphs with single spaces and drops the list markers "- " and "1. ",
    /// so list items stay apart as words.
    /// </summary>
    [Fact]
    public void Announcement_excerpts_keep_list_items_apart() =>
        Assert.Equal("Update New build is out. See notes or settings. one two first second",
            AnnouncementMarkdown.Excerpt("Update\n\nNew build is out. See notes or settings.\n\n- one\n- two\n\n1. first\n2. second", 90));

    [Theory]
    [InlineData("https://support.example.com/a", true)]
    [InlineData("https://user@evil.example/", false)]
    [InlineData("http://plain.example/", false)]
    [InlineData("app://reports/", true)]
    [InlineData("app://secret", false)]
    public void Only_https_and_the_app_links_may_be_followed(string url, bool allowed) =>
        Assert.Equal(allowed, AnnouncementRules.IsAllowedLink(url));

    [Theory]
    [InlineData("  nice   breakout\n", null)]
    [InlineData("   ", "Type a message first.")]
    [InlineData("see www.pump.example now", "Links aren't allowed in ticker chat.")]
    public void Ticker_chat_messages_are_cleaned_then_checked(string text, string? problem) =>
        Assert.Equal(problem, TickerChatRules.Problem(TickerChatRules.Clean(text)));

    /// <summary>
    /// A dotted lowercase name is trimmed and upper-cased. A name with "^" gives null.
    /// </summary>
    [Theory]
    [InlineData(" brk.b ", "BRK.B")]
    [InlineData("^GSPC", null)]
    public void Ticker_names_are_normalized_or_refused(string raw, string? expected) =>
        Assert.Equal(expected, TickerChatRules.NormalizeTicker(raw));

    /// <summary>
    /// Tier names are compared by case, so "contributor" can't start a DM.
    /// </summary>
    [Theory]
    [InlineData("Contributor", true)]
    [InlineData("Member", false)]
    [InlineData("contributor", false)]
    public void Only_contributor_tiers_and_up_may_start_a_dm(string tier, bool canStart) =>
        Assert.Equal(canStart, DmRules.CanStart(tier));

    [Fact]
    public void Dm_pairs_and_allow_settings_are_canonical()
    {
        // The pair key does not depend on the order of the two ids.
        Assert.Equal(DmRules.PairKey("lic-b", "lic-a"), DmRules.PairKey("lic-a", "lic-b"));
        Assert.Equal(DmRules.AllowNobody, DmRules.NormalizeAllow(" Nobody "));
        // An unknown allow value such as "friends" becomes AllowEveryone, while " Nobody " is
        // trimmed and matched without regard to case.
        Assert.Equal(DmRules.AllowEveryone, DmRules.NormalizeAllow("friends"));
        Assert.True(DmRules.IsSystemName("@JalteTo"));
    }

    [Fact]
    public void Share_quota_counts_today_and_starts_over_on_a_new_day()
    {
        var days = new Dictionary<string, string>();
        var counts = new Dictionary<string, int>();
        ShareQuota.Record(days, counts, ShareKinds.Swing, "2026-03-02");
        ShareQuota.Record(days, counts, ShareKinds.Swing, "2026-03-02");

        Assert.Equal(2, ShareQuota.UsedToday(days, counts, ShareKinds.Swing, "2026-03-02"));
        // With the default limits from Normalize(null), two swing shares on one day already count
        // as at the cap.
        Assert.Contains(ShareKinds.Swing, ShareQuota.AtCap(days, counts, ShareLimits.Normalize(null), "2026-03-02"));
        // A record on a new day starts the count over at 1.
        ShareQuota.Record(days, counts, ShareKinds.Swing, "2026-03-03");
        Assert.Equal(1, ShareQuota.UsedToday(days, counts, ShareKinds.Swing, "2026-03-03"));
    }

    /// <summary>
    /// Whitespace is stripped before comparing. A payload that keeps nothing gives null, as with
    /// the 2.5 case, an array or broken JSON. The unknown "bogus" key is dropped.
    /// </summary>
    [Theory]
    [InlineData("{\"vs.spikeRatio\":2.5}", null)]
    [InlineData("{\"vs.spikeRatio\":3,\"bogus\":1}", "{\"vs.spikeRatio\":3}")]
    [InlineData("[1]", null)]
    [InlineData("{broken", null)]
    public void Shared_thresholds_keep_only_known_changed_values(string payload, string? expected) =>
        Assert.Equal(expected, ShareRules.Normalize(ShareKinds.Thresholds, payload, "mine")?.Replace(" ", "").Replace("\n", "").Replace("\r", ""));
}
