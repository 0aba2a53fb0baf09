namespace JalteTo.Core.Community;

/// <summary>What the desktop's news page is shown on open.</summary>
public sealed class AnnouncementListResponse
{
    /// <summary>
    /// Defaults to true, so only Fail produces a response with Ok false.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public DateTimeOffset ServerUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so a response that is never filled still gives an empty page rather
    /// than null.
    /// </summary>
    public List<Announcement> Items { get; set; } = new();

    public static AnnouncementListResponse Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>The owner's form: new post &lt;=&gt; editing one &lt;=&gt; toggling pin/important. Id null = new.</summary>
public sealed record AdminAnnouncementSaveRequest(
    string? Id,
    string Title,
    string Body,
    string Category,
    bool Pinned,
    bool Important,
    DateTimeOffset? ShowUntilUtc,
    // Optional "only show below this version" gate - null/blank = everyone, e.g. "1.0.5" = only users still on an older build.
    string? BelowVersion,
    string Plans);   // "all" or a Plans csv

/// <summary>
/// The post to retire is found by Id alone.
/// </summary>
public sealed record AdminAnnouncementRetireRequest(string Id);

/// <summary>One chunk of a news post's body. See <see cref="AnnouncementMarkdown"/>.</summary>
public sealed record MdBlock(MdBlockKind Kind, List<MdInline> Inlines, List<List<MdInline>> Items);

/// <summary>
/// Url is set only for a Link run; every other kind leaves it null.
/// </summary>
public sealed record MdInline(MdInlineKind Kind, string Text, string? Url = null);
