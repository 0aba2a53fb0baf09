using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// Where a member promoted JalteTo, and whether that platform needs a link
/// to the post.
/// </summary>
public sealed record PromoPlatform(string Id, string Label, string Glyph, bool NeedsLink);

/// <summary>PromoRules.</summary>
public static class PromoRules
{
    /// <summary>The platforms a member can pick.</summary>
    public static readonly PromoPlatform[] Platforms =
    {
        new("x",        "X (Twitter)",    "𝕏",  true),
        new("linkedin", "LinkedIn",       "in", true),
        new("facebook", "Facebook",       "f",  true),
        new("reddit",   "Reddit",         "r/", true),
        new("bluesky",  "Bluesky",        "🦋", true),
        new("threads",  "Threads",        "@",  true),
        new("youtube",  "YouTube / video","▶",  true),
        new("blog",     "Blog or website","✎",  true),
        new("discord",  "Discord / forum",   "#", false),
        new("email",    "Emailed a friend",  "✉", false),
        new("other",    "Other",             "•", false),
    };

    /// <summary>Points per promo.</summary>
    public const int PointsPerPromo = 10;

    /// <summary>Daily cap.</summary>
    public const int DailyMax = 5;

    /// <summary>Description of what was shared — min.</summary>
    public const int DescriptionMin = 10;
    /// <summary>Description of what was shared — max.</summary>
    public const int DescriptionMax = 500;
    /// <summary>Promote post link — max.</summary>
    public const int LinkMax = 400;

    /// <summary>History max.</summary>
    public const int HistoryMax = 60;

    /// <summary>Where a friend lands. Kept without a trailing slash.</summary>
    public const string SiteUrl = "https://trading-dashboard.example";

    /// <summary>Find.</summary>
    public static PromoPlatform? Find(string? id)
        => Platforms.FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The text a friend arrives with — personal when we know who sent them.</summary>
    public static string DefaultMessage(string username)
        => "I've been using JalteTo — a real-time stock dashboard with setups, signals and a trading community. Check it out:"
           + (string.IsNullOrWhiteSpace(username) ? "" : " (invited by @" + username.Trim() + ")");

    /// <summary>
    /// The off-site sharer URL for a platform. Returns null where there is no
    /// share link (video/blog/Discord/other) so the caller shows copy-to-clipboard instead.
    /// The destination defaults to <see cref="SiteUrl"/>.
    /// </summary>
    public static string? ShareLink(string platformId, string message, string url = SiteUrl)
    {
        // The message is escaped on its own for platforms that take text and URL as separate
        // parameters; encAll joins them with a space for those with one text field.
        var enc = Uri.EscapeDataString(message);
        var u = Uri.EscapeDataString(url);
        var encAll = Uri.EscapeDataString(message + " " + url);
        // Only the exact lower-case ids match here; unlike Find, no trim or case folding is
        // applied, so "X" returns null.
        return platformId switch
        {
            "x"        => $"https://x.com/intent/tweet?text={enc}&url={u}&hashtags=JalteTo,stocks",
            "linkedin" => $"https://www.linkedin.com/sharing/share-offsite/?url={u}",
            "facebook" => $"https://www.facebook.com/sharer/sharer.php?u={u}",
            "reddit"   => $"https://www.reddit.com/submit?url={u}&title={Uri.EscapeDataString("JalteTo — real-time stock dashboard")}",
            "bluesky"  => $"https://bsky.app/intent/compose?text={encAll}",
            "threads"  => $"https://www.threads.net/intent/post?text={encAll}",
            "email"    => $"mailto:?subject={Uri.EscapeDataString("Have you tried JalteTo?")}&body={encAll}",
            _ => null,
        };
    }

    /// <summary>
    /// Returns null when the form is acceptable for <paramref name="platformId"/>,
    /// otherwise what’s wrong. The description is always required.
    /// </summary>
    public static string? Problem(string? platformId, string? description, string? link)
    {
        // Find trims and ignores case, so " LinkedIn " is accepted as the linkedin platform.
        var platform = Find(platformId);
        if (platform is null) return "Pick where you promoted JalteTo.";
        // Length and filter checks run on the cleaned text, so what is measured is what would be
        // stored, not the raw input.
        var desc = TickerChatRules.Clean(description);
        if (desc.Length < DescriptionMin)
            return "Add a short description of what you shared (at least " + DescriptionMin + " characters).";
        if (desc.Length > DescriptionMax)
            return "Keep the description to " + DescriptionMax + " characters.";
        if (ChatFilter.WouldMask(desc))
            return "Please keep the description clean.";
        // An empty link passes for platforms without NeedsLink; a non-empty one must still parse,
        // even where a link is optional.
        var l = (link ?? "").Trim();
        if (platform.NeedsLink && l.Length == 0)
            return "Paste the link to your " + platform.Label + " post so it can be checked.";
        if (l.Length > 0 && NormalizeLink(l) is null)
            return "That link doesn't look right. Paste the full address (https://…).";
        return null;
    }

    /// <summary>
    /// Puts a pasted link in one canonical shape. Returns null when the text is
    /// not a web address.
    /// </summary>
    public static string? NormalizeLink(string? link)
    {
        var l = (link ?? "").Trim();
        if (l.Length == 0 || l.Length > LinkMax) return null;
        // A bare "example.com/post" gets https added; text already carrying a scheme keeps it and
        // is judged below.
        if (!l.Contains("://", StringComparison.Ordinal)) l = "https://" + l;
        if (!Uri.TryCreate(l, UriKind.Absolute, out var u)) return null;
        // Schemes such as ftp or mailto parse as absolute URIs, so they are refused here
        // explicitly.
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
        // Rejects single-label hosts such as "localhost" or "intranet", which TryCreate accepts.
        if (!u.Host.Contains('.')) return null;
        // Drop the #fragment and any trailing slash.
        return u.GetLeftPart(UriPartial.Query).TrimEnd('/');
    }

    /// <summary>
    /// A key for one post (host without "www." plus path in lower case, then the query), so pasting
    /// the same link twice is caught.
    /// </summary>
    public static string? LinkKey(string? link)
    {
        // Normalizing first means links differing only in fragment, trailing slash or missing
        // scheme give one key.
        var n = NormalizeLink(link);
        if (n is null || !Uri.TryCreate(n, UriKind.Absolute, out var u)) return null;
        return (u.Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase) + u.AbsolutePath)
            .TrimEnd('/')
            .ToLowerInvariant() + u.Query;
    }
}

/// <summary>One signed promo claim.</summary>
public sealed record PromoClaimRequest(string ApplicationId, string Token, long Epoch,
                                       string Platform, string Description, string Link);

/// <summary>The signed status request.</summary>
public sealed record PromoStatusRequest(string ApplicationId, string Token, long Epoch);

/// <summary>One promote post.</summary>
public sealed class PromoEntry
{
    /// <summary>Platform.</summary>
    public string Platform { get; set; } = "";
    /// <summary>Link.</summary>
    public string? Link { get; set; }
    /// <summary>Description of what was shared.</summary>
    public string Description { get; set; } = "";
    /// <summary>At utc.</summary>
    public DateTimeOffset AtUtc { get; set; }
    /// <summary>Points granted.</summary>
    public int Points { get; set; }
}

/// <summary>
/// Points, today's tally against the cap, the recent posts and the totals.
/// </summary>
public sealed class PromoResponse
{
    /// <summary>Code.</summary>
    public string Code { get; set; } = "ok";
    /// <summary>Message.</summary>
    public string? Message { get; set; }
    /// <summary>Points.</summary>
    public int Points { get; set; }
    /// <summary>Today.</summary>
    public int Today { get; set; }
    /// <summary>Daily max.</summary>
    public int DailyMax { get; set; } = PromoRules.DailyMax;
    /// <summary>Points per promo.</summary>
    public int PointsPerPromo { get; set; } = PromoRules.PointsPerPromo;
    /// <summary>Total.</summary>
    public int Total { get; set; }
    /// <summary>Recent.</summary>
    public List<PromoEntry> Recent { get; set; } = new();

    /// <summary>Ok.</summary>
    public bool IsOk => Code == "ok";
    /// <summary>Fail.</summary>
    public static PromoResponse Fail(string code, string message) => new() { Code = code, Message = message };
}
