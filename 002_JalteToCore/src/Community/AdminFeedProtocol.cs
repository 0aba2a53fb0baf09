using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// The tool's sign-in: an operator code is exchanged for a session that expires.
/// </summary>
public sealed record AdminLoginRequest(string Code);

public sealed class AdminLoginResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; }
    public string Session { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
}

/// <summary>
/// Search a member's post history by username, thread and text over a number of days.
/// </summary>
public sealed record AdminFeedSearchRequest(string Username, string Thread, string Text, int Days = 7, bool IncludeRemoved = true);

/// <summary>
/// Limits and constants for the moderation feed tool.
/// </summary>
public static class AdminFeedRules
{
    /// <summary>Header that carries the operator key.</summary>
    public const string KeyHeader = "X-Admin-Key";

    public const int MaxDays = 30;
    public const int MaxResults = 500;

    /// <summary>Wildcard thread value for a member-wide history search — every ticker, room, and notice.</summary>
    public const string AnyTicker = "$";

    /// <summary>Which room holds official notices/alerts.</summary>
    public const string NoticesThread = "notices";

    /// <summary>How many characters a post's Text may hold.</summary>
    public static int MaxLength(string kind) => kind == "ticker" ? TickerChatRules.MaxLength : FeedRules.RoomMaxLength;

    /// <summary>The reason an edited text is refused, or <c>null</c> when it is committable. Empty text is refused (remove instead).</summary>
    public static string Problem(string kind, string text)
    {
        // Length is judged on the cleaned text, so characters that Clean removes do not count
        // toward the limit.
        var cleaned = TickerChatRules.Clean(text);
        if (cleaned.Length == 0) return "The text can't be empty (use Remove instead).";
        var max = MaxLength(kind);
        return cleaned.Length > max
            ? $"Keep it to {max} characters for this kind of post."
            : null;
    }
}

/// <summary>
/// Removed is nullable so an edit can leave the removed state as it is.
/// </summary>
public sealed record AdminFeedEditRequest(string Cursor, string Text, string Room, bool? Removed);

public sealed class AdminFeedPost
{
    /// <summary>
    /// Posts are addressed by this cursor rather than Id because it survives edits.
    /// </summary>
    public string Cursor { get; set; } = "";            // the creation cursor — stable even after an edit
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";              // "room" | "ticker"
    public string Target { get; set; } = "";            // room key or ticker
    public string Username { get; set; } = "";
    public string Text { get; set; } = "";
    public string ImageId { get; set; }
    public DateTimeOffset AtUtc { get; set; }
    public bool Removed { get; set; }
    public bool Edited { get; set; }

    /// <summary>How the thread is titled in the feed search ("#winners", "$NVDA", "★ Notice"), mirroring the member UI.</summary>
    public string ThreadLabel => Kind switch
    {
        "ticker" => "$" + Target,
        "room" => "#" + (CommunityRooms.All.FirstOrDefault(r => r.Key == Target)?.Name ?? Target),
        _ => "★ Notice",
    };
}

public sealed class AdminFeedResponse
{
    public bool Ok { get; set; } = true;
    public List<AdminFeedPost> Posts { get; set; } = new();
    public string Message { get; set; }
    public AdminFeedPost Post { get; set; }

    public static AdminFeedResponse Fail(string message) => new() { Ok = false, Message = message };
}
