using System.Linq;
using JalteTo.Core.Display;

namespace JalteTo.Core.Community;

// A room a creator makes for a group.
public static class ExtraRooms
{
    public const int KeyMin = 2;
    public const int KeyMax = 16;
    public const int NameMin = 3;
    public const int NameMax = 24;
    public const int DescriptionMax = 80;
    public const int MaxCount = 12;

    public static readonly string[] Tiers = { CommunityTiers.Member, CommunityTiers.Contributor, CommunityTiers.Trader, CommunityTiers.Pro };

    // Feed item kinds: a room of that name could never be read back as itself.
    static readonly string[] Reserved = { DiscussionTags.Stocks, DiscussionTags.Notices, DiscussionTags.Usernames, DiscussionTags.MyUsername, "notices" };

    /// <summary>
    /// Strips everything but a–z and 0–9 after lowercasing, so " My-Room! " becomes "myroom".
    /// </summary>
    public static string NormalizeKey(string? key) =>
        new((key ?? "").Trim().ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9').ToArray());

    // Unknown tier falls back to Member.
    public static string NormalizeTier(string? tier)
    {
        var t = (tier ?? "").Trim();
        foreach (var allowed in Tiers)
        {
            if (allowed.Equals(t, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the canonical spelling, not the caller's casing.
                return allowed;
            }
        }

        return CommunityTiers.Member;
    }

    // Null when the room is acceptable; otherwise one line saying what is wrong.
    public static string? Problem(string? key, string? name, string? description)
    {
        var k = NormalizeKey(key);
        // The length checks run on the normalized key, so "a-b" fails as two characters short of
        // nothing but "ab".
        if (k.Length < KeyMin)
        {
            return $"Key needs at least {KeyMin} letters or digits (a–z, 0–9).";
        }

        if (k.Length > KeyMax)
        {
            return $"Keep the key to {KeyMax} characters.";
        }

        // A key like "9lives" would pass the length checks but is refused here.
        if (k[0] is < 'a' or > 'z')
        {
            return "The key must start with a letter.";
        }

        // IsBuiltIn catches clashes with built-in rooms before a creator room can be saved under
        // one.
        if (CommunityRooms.IsBuiltIn(k) || Reserved.Contains(k, StringComparer.OrdinalIgnoreCase))
        {
            return "That's a reserved name. Pick another key.";
        }

        // Name and description are measured after Clean, the same form Sanitize stores.
        var n = TickerChatRules.Clean(name);
        if (n.Length < NameMin)
        {
            return $"Give it a name (at least {NameMin} characters).";
        }

        if (n.Length > NameMax)
        {
            return $"Keep the name to {NameMax} characters.";
        }

        var d = TickerChatRules.Clean(description);
        if (d.Length > DescriptionMax)
        {
            return $"Keep the description to {DescriptionMax} characters.";
        }

        // The same list that blanks a post decides here, so a creator never sees
        // the door open only for the wording to be clipped afterwards.
        if (ChatFilter.WouldMask(n) || ChatFilter.WouldMask(d))
        {
            return "Please keep the name and description clean.";
        }

        return null;
    }

    // Clean strings for a valid room, else null.
    public static RoomInfo? Sanitize(string? key, string? name, string? description, string? minTier)
    {
        if (Problem(key, name, description) != null)
        {
            return null;
        }

        return new RoomInfo(NormalizeKey(key), TickerChatRules.Clean(name), TickerChatRules.Clean(description), NormalizeTier(minTier));
    }
}
