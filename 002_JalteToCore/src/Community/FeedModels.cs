/*
 * Wire models and rules for the community feed and its rooms. FeedItem and FeedResponse carry
 * posts, the next cursor and an optional room list. FeedRules builds and reads cursors whose
 * string order follows time. CommunityRooms merges built-in rooms with creator rooms and filters
 * them by tier rank.
 */
using System.Text.Json.Serialization;

namespace JalteTo.Core.Community;

public sealed class FeedItem
{
    public FeedItem() { }

    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Built by FeedRules.MakeCursor; DiscussionSort orders items by this value ordinally, which
    /// follows posting time.
    /// </summary>
    public string Cursor { get; set; } = string.Empty;
    public string Kind { get; set; } = "ticker";
    public string Target { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset AtUtc { get; set; }
    public bool Mine { get; set; }
    public string? ImageId { get; set; }
    public string? Cube { get; set; }
    public string? Setup { get; set; }
    public bool Removed { get; set; }
    public bool Edited { get; set; }
}

public sealed class FeedResponse
{
    public FeedResponse() { }

    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public List<FeedItem> Items { get; set; } = new();
    public string? Cursor { get; set; }
    public string? SubscriptionId { get; set; }
    public bool NeedTickers { get; set; }
    public bool Reset { get; set; }
    public List<RoomInfo>? Rooms { get; set; }

    public bool IsOk => Code == "ok";

    public static FeedResponse Fail(string code, string message) => new() { Code = code, Message = message };
}

// Server-driven feed: one poll returns posts for every watched ticker (watchlist)
// plus the one open chart, so adding a watchlist ticker needs no app update.
public static class FeedRules
{
    public const int FirstLoad = 50;
    public const int MaxPerPoll = 200;
    public const int MaxTickers = 200;
    public const int RoomMaxLength = 500;

    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    public static readonly TimeSpan FirstLoadWindow = TimeSpan.FromDays(3);

    // Sortable: fixed-width ticks, then the id as tiebreaker.
    public static string MakeCursor(DateTimeOffset atUtc, string id) =>
        atUtc.UtcTicks.ToString("D19") + "_" + id;

    /// <summary>
    /// Reads the time back from the first 19 characters of a cursor. A string that is too short,
    /// has a non-numeric prefix, or holds ticks at or below zero or past DateTime.MaxValue gives
    /// null rather than an exception from the DateTimeOffset constructor.
    /// </summary>
    public static DateTimeOffset? CursorTime(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor) || cursor.Length < 19) return null;
        if (!long.TryParse(cursor[..19], out var ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            return null;
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    // Larger cursor wins; null means the floor.
    public static string? Max(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a)) return b;
        if (string.IsNullOrEmpty(b)) return a;
        // Ordinal comparison matches time order only because the tick part is padded to a fixed 19
        // digits.
        return string.CompareOrdinal(a, b) < 0 ? b : a;
    }
}

// A chat room, built in or one a subscriber made themselves.
public sealed record RoomInfo(string Key, string Name, string Description, string MinTier);

// One shared ladder for the channel list and for ranking creator rooms.
public static class CommunityRooms
{
    public static readonly RoomInfo[] All =
    {
        new("general", "General", "Anything trading related", "Member"),
        new("help", "Help", "Questions about JalteTo and its indicators", "Member"),
        new("setups", "Setups", "Setups and Thresholds configs: what's working", "Member"),
        new("crypto", "Crypto", "Coins: BTC, ETH and the rest. Ideas, levels and trades", "Member"),
        new("swings", "Swings", "Multi-day swing setups that hit: stocks and crypto", "Member"),
        new("color", "Color Scheme", "Shared color schemes and look", "Member"),
        new("mark", "Markup", "Shared chart markups", "Member"),
        new("strategy", "Strategy", "Longer strategy discussion", "Contributor"),
        new("trades", "Trade Room", "Live trade calls and reviews", "Trader"),
        new("prolab", "Pro Lab", "Deeper setups and threshold tuning", "Pro"),
    };

    /// <summary>
    /// Matching is case-sensitive. Null or any unlisted tier, including "Member", ranks 0, and
    /// "Mentor" ranks above every room's minimum.
    /// </summary>
    static int Rank(string? tier) => tier switch
    {
        "Mentor" => 4, "Pro" => 3, "Trader" => 2, "Contributor" => 1, _ => 0,
    };

    public static List<RoomInfo> For(string? tier, IEnumerable<RoomInfo>? extra = null)
    {
        IEnumerable<RoomInfo> set = All;
        if (extra != null)
        {
            // A creator cannot shadow a built-in room.
            var seen = new HashSet<string>(All.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);
            // seen.Add fails for a key already held. An extra room that reuses a built-in key, or
            // repeats an earlier extra key ignoring case, is therefore dropped, as are null
            // entries.
            set = All.Concat(extra.Where(r => r != null && seen.Add(r.Key)));
        }
        // A user sees a room when their rank reaches the rank of the room's MinTier, so a null
        // tier sees only rank-0 rooms.
        return set.Where(r => Rank(tier) >= Rank(r.MinTier)).ToList();
    }

    public static RoomInfo? Find(string? key, IEnumerable<RoomInfo>? extra = null)
    {
        var needle = key?.Trim();
        // Built-ins are searched first, so a built-in wins over an extra room with the same key;
        // the key is trimmed and compared ignoring case.
        return All.FirstOrDefault(r => string.Equals(r.Key, needle, StringComparison.OrdinalIgnoreCase))
            ?? extra?.FirstOrDefault(r => string.Equals(r.Key, needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// No extras are passed, so only the ten built-in keys count.
    /// </summary>
    public static bool IsBuiltIn(string? key) => Find(key) != null;
}
