namespace JalteTo.Core.Community;

/// <summary>
/// Narrows the Community share board: free text searches the name, the
/// description and the author; the dropdown is a quick preset.
/// </summary>
public static class ShareFilter
{
    /// <summary>The preset options and their labels.</summary>
    public static readonly (ShareShow Value, string Label)[] Options =
    {
        (ShareShow.All, "All shares"),
        (ShareShow.Popular, "Popular (imported " + SetupPost.HitPoints + "+ times)"),
        (ShareShow.MyUpvotes, "My upvotes"),
        (ShareShow.Mine, "Shared by me"),
        (ShareShow.Others, "From other members"),
    };

    /// <summary>
    /// Shows the shares that fit the preset AND every space-separated word in
    /// the search, case-insensitively anywhere in name, description or author
    /// — blank is no constraint. A leading @ on a word is dropped.
    /// </summary>
    public static IEnumerable<ShareItem> Apply(IEnumerable<ShareItem> items, string? query, ShareShow show)
    {
        // Words are split on spaces only; "@" alone trims to empty and is dropped, so it
        // constrains nothing.
        var words = (query ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => w.TrimStart('@'))
            .Where(w => w.Length > 0)
            .ToArray();
        foreach (var i in items)
        {
            // Unknown preset values fall through to All.
            var fits = show switch
            {
                ShareShow.Popular => i.TimesUsed >= SetupPost.HitPoints,
                ShareShow.MyUpvotes => i.MyVote,
                ShareShow.Mine => i.Mine,
                ShareShow.Others => !i.Mine,
                _ => true,
            };
            // Each word must appear somewhere in the combined text, so "bob gap" needs both, in
            // any field and order.
            if (fits && words.Length > 0)
            {
                // Joining with spaces means a word can match across the name/description boundary
                // only if it contains a space, which split words never do.
                var haystack = i.Name + " " + i.Description + " " + i.Username;
                fits = words.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
            }
            if (fits) yield return i;
        }
    }
}
