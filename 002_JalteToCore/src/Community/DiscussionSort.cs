/*
 * Maps a sort choice to an order and an optional cap for discussion feeds. Normalize turns any
 * input into a known id, and Apply sorts items by cursor, trims them to the cap and reverses them
 * for newest-first views.
 */
using System.Linq;

namespace JalteTo.Core.Community;

public static class DiscussionSort
{
    public const string Newest = "newest";
    public const string Oldest = "oldest";
    public const string Current10 = "current10";
    public const string Current25 = "current25";

    public static readonly (string Id, string Label, string Detail)[] Options =
    {
        (Newest, "Newest first", "Latest posts at the top"),
        (Oldest, "Oldest first", "Latest posts at the bottom"),
        (Current10, "Current 10", "The 10 most recent posts, newest at the top"),
        (Current25, "Current 25", "The 25 most recent posts, newest at the top"),
    };

    public static string Normalize(string? id)
    {
        // Case and surrounding spaces are ignored, so " Oldest " becomes "oldest"; null, empty or
        // unknown ids fall back to Newest.
        var key = (id ?? "").Trim().ToLowerInvariant();
        return Options.Any(o => o.Id == key) ? key : Newest;
    }

    public static bool NewestFirst(string? id) => Normalize(id) != Oldest;

    public static int? Limit(string? id) => Normalize(id) switch
    {
        Current10 => 10,
        Current25 => 25,
        _ => null,
    };

    public static IReadOnlyList<FeedItem> Apply(IEnumerable<FeedItem> items, string? sort)
    {
        var id = Normalize(sort);
        var list = items.OrderBy(i => i.Cursor, StringComparer.Ordinal).ToList();

        if (Limit(id) is { } n && list.Count > n)
        {
            // The list is sorted oldest to newest, so removing from the front keeps the newest n:
            // 30 items under current10 lose their first 20.
            list.RemoveRange(0, list.Count - n);
        }

        if (NewestFirst(id))
        {
            list.Reverse();
        }

        return list;
    }
}
