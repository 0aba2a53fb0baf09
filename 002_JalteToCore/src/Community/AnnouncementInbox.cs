using System.Text.Json;

namespace JalteTo.Core.Community;

/// <summary>
/// The announcements last pulled from the server and the ids this user has read, kept in
/// <c>data_root/announcements.json</c> so the header shows cached news when offline.
/// </summary>
public sealed class AnnouncementInbox
{
    public List<Announcement> Items { get; set; } = new();
    /// <summary>Shared with the messages window, which adds and removes ids as they are read.</summary>
    public HashSet<string> Read { get; set; } = new(StringComparer.Ordinal);

    public bool IsRead(Announcement a) => Read.Contains(a.Id);

    /// <summary>
    /// Adds or replaces items by id and drops those no longer live; read marks of dropped items go
    /// with them.
    /// </summary>
    public void Merge(IEnumerable<Announcement> items, DateTimeOffset nowUtc)
    {
        foreach (var a in items)
        {
            Items.RemoveAll(x => x.Id == a.Id);
            Items.Add(a);
        }
        Items.RemoveAll(a => !a.LiveAt(nowUtc));
        Read.RemoveWhere(id => Items.All(a => a.Id != id));
    }

    /// <summary>What this build and plan may show now: pinned first, then newest first.</summary>
    public List<Announcement> Visible(string appVersion, string? planId, DateTimeOffset nowUtc) =>
        Items.Where(a => a.LiveAt(nowUtc) && a.ForApp(appVersion, planId ?? ""))
            .OrderByDescending(a => a.Pinned).ThenByDescending(a => a.SortTime).ToList();

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "announcements.json");

    /// <summary>A blank root, missing or bad file gives an empty inbox.</summary>
    public static AnnouncementInbox Load(string dataRoot)
    {
        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            try
            {
                var path = FilePath(dataRoot);
                if (File.Exists(path) && JsonSerializer.Deserialize<AnnouncementInbox>(File.ReadAllText(path)) is { } inbox)
                {
                    inbox.Read = new HashSet<string>(inbox.Read ?? new(), StringComparer.Ordinal);
                    return inbox;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return new AnnouncementInbox();
    }

    public void Save(string dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            Directory.CreateDirectory(dataRoot);
            File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
