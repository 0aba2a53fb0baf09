using System.Text.RegularExpressions;

namespace JalteTo.Core.Community;

/// <summary>
/// The rules for a news post, in one place the server (the API) and the desktop admin editor both use,
/// so a post that previews fine there can't fail here or the other way around.
/// </summary>
public static class AnnouncementRules
{
    public const int TitleMax = 80;
    public const int BodyMax = 4000;

    public const string Update = "update";
    public const string Maintenance = "maintenance";
    public const string Tip = "tip";
    public const string News = "news";
    public static readonly string[] Categories = { Update, Maintenance, Tip, News };

    /// <summary>The uppercase label shown for a category.</summary>
    public static string Label(string category) => category switch
    {
        Update => "UPDATE",
        Maintenance => "MAINTENANCE",
        Tip => "TIP",
        _ => "NEWS"
    };

    /// <summary>Any category we don't know becomes the generic one rather than falling on the floor.</summary>
    public static string Normalize(string category)
        => Categories.FirstOrDefault(c => string.Equals(c, category?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? News;

    // App landing places a link may point at - an exact one, or a deeper one such as `app://settings/data-feeds`,
    // so they're the places the program really has, and nothing else (a link the app can't open is a dead button).
    public static readonly string[] AppLinks =
    {
        "app://about",
        "app://about/support",
        "app://about/performance",
        "app://settings",
        "app://settings/data-feeds",
        "app://community",
        "app://community/promote",
        "app://reports",
        "app://trades"
    };

    /// <summary>Whether a link is one the app is willing to open: plain `https://`, or one of the program's own destinations. Nothing else - a `javascript:` or `file:` link has no business in a post.</summary>
    public static bool IsAllowedLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        url = url.Trim();
        if (url.StartsWith("app://", StringComparison.OrdinalIgnoreCase))
        {
            return AppLinks.Contains(url.TrimEnd('/').ToLowerInvariant());
        }

        return Uri.TryCreate(url, UriKind.Absolute, out var u)
               && u.Scheme == Uri.UriSchemeHttps
               && u.Host.Length > 0
               && string.IsNullOrEmpty(u.UserInfo);     // no https://host@evil.example sleight of hand
    }

    /// <summary>The host a link goes to, for showing before following ("support.example.com"), or null for an `app://` one.</summary>
    public static string? LinkHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        return u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
    }

    /// <summary>Why a post's title or body won't do (null if it's fine), so the server and the editor word it the same way.</summary>
    public static string? Problem(string title, string body, string? belowVersion = null)
    {
        // Lengths are checked after trimming, so surrounding whitespace never counts toward
        // TitleMax or BodyMax.
        title = title?.Trim() ?? "";
        body = body?.Trim() ?? "";
        if (title.Length == 0)
        {
            return "Add a title.";
        }

        if (title.Length > TitleMax)
        {
            return $"The title is {title.Length} characters ({TitleMax} max).";
        }

        if (body.Length == 0)
        {
            return "Write the message.";
        }

        if (body.Length > BodyMax)
        {
            return $"The message is {body.Length} characters ({BodyMax} max).";
        }

        // Posts are markdown, not html - refuse a tag outright rather than have it show up escaped later.
        if (body.Contains('<') && Regex.IsMatch(body, @"<\s*[a-zA-Z/!]"))
        {
            return "HTML isn't allowed. Use the toolbar (bold, lists, links) instead.";
        }

        // Only the first bad link is reported, in body order.
        foreach (var (_, url) in AnnouncementMarkdown.Links(body))
        {
            if (!IsAllowedLink(url))
            {
                return $"This link isn't allowed: {url} (use https:// or an app:// link).";
            }
        }

        if (!string.IsNullOrWhiteSpace(belowVersion) && !Version.TryParse(belowVersion.Trim(), out _))
        {
            return "\"Only versions below\" must look like 1.3.2.";
        }

        return null;
    }
}
