using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>One executive's post, taken from the news (id "n…"), read from X (id "x…") or typed in by hand.</summary>
public sealed class CeoPost
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Author { get; set; } = "";
    public string Role { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string Platform { get; set; } = "X";
    public string Text { get; set; } = "";
    /// <summary>True when Text is the quote itself rather than the headline about it.</summary>
    public bool Quoted { get; set; }
    public string Headline { get; set; } = "";
    /// <summary>The news source the post came through; empty for X reads and posts typed in.</summary>
    public string Source { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string Handle { get; set; } = "";
    /// <summary>The ticker's price when the post was stored, for the slide's move since then.</summary>
    public decimal? PriceAt { get; set; }
}

/// <summary>The CEO posts the slider shows — data/commentary/ceo_posts.json — with the ids the
/// viewer removed, so a later fetch doesn't add them back, and the X reading bookkeeping.</summary>
public sealed class CeoPostBook
{
    public List<CeoPost> Posts { get; set; } = new();
    public HashSet<string> Hidden { get; set; } = new();
    /// <summary>Posts read from X per Eastern day (yyyy-MM-dd), for the daily cap.</summary>
    public Dictionary<string, int> XReads { get; set; } = new();
    /// <summary>Per followed handle: its X id and the newest post already read.</summary>
    public Dictionary<string, XFollowState> XFollow { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a post is kept.</summary>
    public const int KeepDays = 14;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string PathFor(string dataRoot) => Path.Combine(CommentarySettings.FolderFor(dataRoot), "ceo_posts.json");

    /// <summary>The saved book; an empty one when the file is missing or unreadable.</summary>
    public static CeoPostBook Load(string dataRoot)
    {
        try
        {
            var file = PathFor(dataRoot);
            if (File.Exists(file) && JsonSerializer.Deserialize<CeoPostBook>(File.ReadAllText(file), Json) is { } b)
            {
                b.XFollow = new(b.XFollow, StringComparer.OrdinalIgnoreCase);
                return b;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    public void Save(string dataRoot)
    {
        var file = PathFor(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>The newest posts of the last <paramref name="days"/> days, at most <paramref name="max"/>.</summary>
    public List<CeoPost> Recent(DateTimeOffset now, int days, int max)
        => Posts.Where(p => (now - p.At).TotalDays <= days).OrderByDescending(p => p.At).Take(max).ToList();

    /// <summary>Drops posts older than <see cref="KeepDays"/>; hidden ids stay, so they never come back.</summary>
    public void Prune(DateTimeOffset now) => Posts.RemoveAll(p => (now - p.At).TotalDays > KeepDays);
}
