using System;
using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// An official, operator-authored item for the Community.
///
/// <para><c>category</c> ("alert" | "news") decides how it is shown. <c>pinned</c> keeps it at the top
/// until unpinned; <c>showUntil</c> hides it after that instant without deleting it.</para>
///
/// <para>The gating fields (all optional) limit WHO an item reaches:</para>
/// <list type="bullet">
/// <item><c>belowVersion</c> — show only on app versions EARLIER than this.</item>
/// <item><c>plans</c> — a comma-separated list of plan ids; show only to a profile on one of them.</item>
/// </list>
/// <para>The lifecycle fields:</para>
/// <list type="bullet">
/// <item><c>retiredUtc</c> — set when the item is superseded; a retired item no longer displays.</item>
/// <item><c>editedUtc</c> — stamped when an item is corrected in place.</item>
/// </list>
/// </summary>
public sealed class Announcement
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Pinned { get; set; }
    public bool Important { get; set; }
    public string Category { get; set; } = "news";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? EditedUtc { get; set; }
    public DateTimeOffset? ShowUntilUtc { get; set; }
    public DateTimeOffset? RetiredUtc { get; set; }
    public string BelowVersion { get; set; }
    public string Plans { get; set; }
    public int Opens { get; set; }

    /// <summary>The instant a feed orders by: the latest edit if there was one, else creation.</summary>
    public DateTimeOffset SortTime => EditedUtc ?? CreatedUtc;

    /// <summary>Whether the item should display at <paramref name="nowUtc"/> — not retired, not past its expiry.</summary>
    public bool LiveAt(DateTimeOffset nowUtc) => RetiredUtc == null && (ShowUntilUtc == null || ShowUntilUtc > nowUtc);

    /// <summary>
    /// Whether THIS build should see it. Unparseable gate values fail OPEN (an item with a malformed
    /// <c>belowVersion</c> is shown to everyone rather than silently disappearing).
    /// </summary>
    public bool ForApp(string appVersion, string planId)
    {
        // The version gate applies only when both versions parse; an app at 2.3 with cutoff 2.3 is
        // excluded, while 2.2.9 is shown.
        if (!string.IsNullOrWhiteSpace(BelowVersion)
            && Version.TryParse(BelowVersion.Trim(), out var cutoff)
            && Version.TryParse(appVersion, out var current)
            && current >= cutoff)
        {
            return false;
        }

        // With no plan list every plan sees the item, and a caller with no plan id also sees any
        // plan-gated item.
        if (string.IsNullOrWhiteSpace(Plans) || string.IsNullOrWhiteSpace(planId)) return true;
        // Plan ids match case-insensitively after trimming, so " Pro ,basic" matches "pro".
        return Plans.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(p => string.Equals(p, planId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The copy is shallow, which is enough here because every field is a value or an immutable
    /// string.
    /// </summary>
    public Announcement Clone() => (Announcement)MemberwiseClone();
}
