using System.Text.Json;

namespace JalteTo.Core.Community;

/// <summary>
/// The local copy of the shared-configuration library: the items pulled so far, the cursor the
/// next since-pull starts from, today's share allowance, and which items were already seen (for
/// the "new" badge). Kept in <c>data_root/share_library.json</c>.
/// </summary>
public sealed class ShareLibrary
{
    public List<ShareItem> Items { get; set; } = new();
    public string? Cursor { get; set; }
    public List<string> SharedToday { get; set; } = new();
    public Dictionary<string, int> Limits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Today { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Items created after this were not yet seen; null until the first pull.</summary>
    public DateTimeOffset? SeenUtc { get; set; }
    /// <summary>The day SharedToday and Today count for.</summary>
    public DateOnly Day { get; set; }

    private string? _root;

    public int LimitFor(string kind) => ShareLimits.For(Limits, kind);

    public int UsedFor(string kind) =>
        Today.TryGetValue(kind, out var n) ? Math.Max(0, n) : SharedToday.Contains(kind) ? 1 : 0;

    /// <summary>Someone else's item that arrived after the last look.</summary>
    public bool IsNew(ShareItem item) => !item.Mine && SeenUtc is { } seen && item.CreatedUtc > seen;

    public int NewCount => Items.Count(IsNew);

    public void MarkSeen() => SeenUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// A full pull replaces the list; a since-pull adds or replaces items by id, newest first. The
    /// allowance always comes from the reply. The first pull only sets the "seen" mark, so an
    /// install does not start with the whole library as new.
    /// </summary>
    public void Merge(ShareResponse response, bool full)
    {
        if (full) Items = response.Items.ToList();
        else
            foreach (var item in response.Items.OrderBy(i => i.CreatedUtc))
            {
                Items.RemoveAll(i => i.Id == item.Id);
                Items.Insert(0, item);
            }
        Cursor = response.Items.Aggregate(FeedRules.Max(Cursor, response.Cursor), (c, i) => FeedRules.Max(c, i.Cursor));
        SharedToday = response.SharedToday.ToList();
        Limits = ShareLimits.Normalize(response.Limits);
        Today = ShareKinds.All.ToDictionary(k => k, response.UsedFor, StringComparer.OrdinalIgnoreCase);
        Day = DateOnly.FromDateTime(DateTime.Now);
        SeenUtc ??= DateTimeOffset.UtcNow;
    }

    /// <summary>Replaces the item with the same id, or adds it at the top.</summary>
    public void Update(ShareItem item)
    {
        var at = Items.FindIndex(i => i.Id == item.Id);
        if (at >= 0) Items[at] = item; else Items.Insert(0, item);
    }

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "share_library.json");

    /// <summary>
    /// A blank root, missing or bad file gives an empty library. Counts saved on an earlier day
    /// are dropped.
    /// </summary>
    public static ShareLibrary Load(string? dataRoot)
    {
        var lib = new ShareLibrary();
        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            try
            {
                var path = FilePath(dataRoot);
                if (File.Exists(path))
                    lib = JsonSerializer.Deserialize<ShareLibrary>(File.ReadAllText(path)) ?? new();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
        lib._root = dataRoot;
        lib.Limits = new(lib.Limits ?? new(), StringComparer.OrdinalIgnoreCase);
        lib.Today = new(lib.Today ?? new(), StringComparer.OrdinalIgnoreCase);
        if (lib.Day != DateOnly.FromDateTime(DateTime.Now))
        {
            lib.SharedToday = new();
            lib.Today.Clear();
        }
        return lib;
    }

    /// <summary>Writes to the folder it was loaded from; without one nothing is written.</summary>
    public void Save()
    {
        if (string.IsNullOrWhiteSpace(_root)) return;
        try
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(FilePath(_root), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
