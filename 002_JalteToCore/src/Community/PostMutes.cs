namespace JalteTo.Core.Community;

/// <summary>
/// Post mute, the layer between a warn (a warn is just a note) and a timeout
/// or a full ban. A muted user can still read. Every public answers the same
/// soft no instead of a closed door. Ban wins, since the server checks bans
/// first and a banned user never clears a token. Nothing client-side enforces
/// any of this. The server answers and the client only shows the line.
/// </summary>
public static class PostMutes
{
    /// <summary>Soft-no shown when the account itself is posting-muted.</summary>
    public static string AllBoards => "Posting is paused on all boards.";

    /// <summary>Soft-no shown when only the thread's own board is muted</summary>
    public static string ThisBoard => "Posting is paused on this board.";

    /// <summary>Soft-no shown when this account is posting-muted.</summary>
    public static string TickerChat => "Posting is paused right now.";

    /// <summary>Soft no for sharing a setup, threshold, color scheme, or chart markup to the library.</summary>
    public static string LibraryShares => "Sharing setups, thresholds, color schemes, and chart markups is paused for your account.";

    /// <summary>Newest posting-pause reason, entities cleaned and capped, 140 budget</summary>
    public const int ReasonMax = 140;

    /// <summary>Soft no for a room the user mutes, or null when this post can go.</summary>
    public static string? Room(bool muteAll, IEnumerable<string>? muteRooms, string? room)
    {
        // A full mute wins over any room list, so the all-boards line is returned before the room
        // is even looked at.
        if (muteAll) return AllBoards;
        var key = (room ?? "").Trim();
        // A blank or whitespace room means no fixed room, so no room mute can apply and the post
        // goes.
        if (key.Length == 0) return null;
        // Room matching ignores case, so a mute stored as "Futures" also stops posts to "futures".
        if (muteRooms is null || !muteRooms.Any(r =>
            string.Equals(r, key, StringComparison.OrdinalIgnoreCase)))
            return null;
        return ThisBoard;
    }

    /// <summary>
    /// Ticker chat honors only the full mute, since it has no room to match.
    /// </summary>
    public static string? Ticker(bool muteAll) => muteAll ? TickerChat : null;

    /// <summary>
    /// Either a full mute or a shares-only mute blocks library sharing. Shares can be muted while
    /// posting stays open.
    /// </summary>
    public static string? Share(bool muteAll, bool muteShares) =>
        muteAll || muteShares ? LibraryShares : null;

    /// <summary>
    /// Drop anything that is not a current board key, normalized, de-duplicated
    /// and capped. Unknown rooms die at write.
    /// </summary>
    public static List<string> SanitizeRooms(IEnumerable<string>? rooms,
                                             IEnumerable<RoomInfo>? extra)
    {
        // Known keys are the built-in catalog plus any extra rooms, compared without case, so a
        // stored key in other casing still counts.
        var known = CommunityRooms.All.Select(r => r.Key)
            .Concat((extra ?? Array.Empty<RoomInfo>()).Select(r => r.Key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Order is normalize, drop empty or unknown, de-duplicate, then cap, so duplicates never
        // use up the cap. The cap is the catalog size plus 12.
        return (rooms ?? Array.Empty<string>())
            .Select(ExtraRooms.NormalizeKey)
            .Where(k => k.Length > 0 && known.Contains(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(CommunityRooms.All.Length + 12)
            .ToList();
    }

    /// <summary>Clean and cap a posting-pause reason. Empty is fine.</summary>
    public static string CleanReason(string? reason)
    {
        // The length cap runs after cleaning, so the 140 limit counts cleaned text, not raw input.
        var s = TickerChatRules.Clean(reason);
        if (s.Length > ReasonMax) s = s[..ReasonMax];
        // A reason the chat filter would mask is dropped to empty rather than stored partly
        // hidden.
        return s.Length == 0 || ChatFilter.WouldMask(s) ? "" : s;
    }
}

/// <summary>Admin lookup. Same room keys the members app posts through, same mute shape</summary>
public sealed record AdminMemberGetRequest(string Username);

public sealed record AdminMemberMuteRequest(
    string Username,
    bool MuteAll,
    bool MuteShares,
    List<string> MuteRooms,
    string Reason);

public sealed class AdminMemberInfo
{
    public string Username { get; set; } = "";
    public bool Active { get; set; }
    public bool MuteAll { get; set; }
    public bool MuteShares { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, so callers can read it without a null check.
    /// </summary>
    public List<string> MuteRooms { get; set; } = new();
    public string? Reason { get; set; }
}

/// <summary>Same Ok/Message shape as the other admin replies, plus the member</summary>
public sealed class AdminMemberResponse
{
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public AdminMemberInfo? Member { get; set; }

    /// <summary>Room catalog: CommunityRooms plus driver-parked keys</summary>
    public List<RoomInfo> Rooms { get; set; } = new();

    public static AdminMemberResponse Fail(string message) =>
        new() { Ok = false, Message = message };
}
