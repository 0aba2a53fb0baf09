using System.Collections.Generic;

namespace JalteTo.Core.Community;

/// <summary>
/// The audit log's wire format. Each entry records one moderation action on a post, with the
/// before/after state.
/// </summary>
public sealed class AdminAuditEntry
{
    public string Id { get; set; } = "";
    public System.DateTimeOffset AtUtc { get; set; }
    public string Action { get; set; } = "";
    public string Ip { get; set; } = "";

    /// <summary>The creation cursor that was changed.</summary>
    public string PostCursor { get; set; } = "";
    public string PostId { get; set; } = "";

    /// <summary>
    /// Before and After hold full post snapshots, so a revert can restore the earlier state.
    /// </summary>
    public AdminFeedPost Before { get; set; }
    public AdminFeedPost After { get; set; }

    /// <summary>For a revert, the id of the audit entry it reverted.</summary>
    public string RevertOf { get; set; }
}

/// <summary>
/// Days defaults to 30, which matches AdminFeedRules.MaxDays; a null PostId lists entries for every
/// post.
/// </summary>
public sealed record AdminAuditListRequest(int Days = 30, string PostId = null);

public sealed record AdminRevertRequest(string AuditId);

public sealed class AdminAuditResponse
{
    /// <summary>
    /// Ok starts true, so only Fail marks a response as failed.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string Message { get; set; }
    public List<AdminAuditEntry> Entries { get; set; } = new();
    public AdminFeedPost Post { get; set; }

    public static AdminAuditResponse Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>
/// Email diagnostics request: a recipient, an optional subject and body, and whether to send to the
/// operator's own address instead.
/// </summary>
public sealed record AdminEmailTestRequest(string To, string Subject, string Body, bool ToSelf);

public sealed class AdminEmailResponse
{
    public bool Ok { get; set; } = true;
    public string Provider { get; set; } = "";
    public string From { get; set; } = "";
    public string SelfMasked { get; set; } = "";
    public string SentToMasked { get; set; } = "";
    public string Message { get; set; }
    public bool Configured { get; set; }
    public long ElapsedMs { get; set; }
    public System.DateTimeOffset? SentUtc { get; set; }

    /// <summary>Tests remaining in this hour after counting this one.</summary>
    public int Remaining { get; set; }

    public static AdminEmailResponse Fail(string message) => new() { Ok = false, Message = message };
}
