using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// <summary>A ticker on a watchlist with the icon its card shows.</summary>
public sealed class WatchListItem
{
    public string Ticker { get; set; } = "";
    public string Glyph { get; set; } = "";
    public string Color { get; set; } = "";
}

public sealed class WatchList
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<WatchListItem> Items { get; set; } = [];
}

/// <summary>
/// The user's watchlists (<c>flux_watchlists.json</c> in the data root): up to <see cref="MaxLists"/>
/// lists of up to <see cref="MaxItems"/> tickers, and which one the board shows (none = all tickers).
/// </summary>
public sealed class WatchLists
{
    public const string FileName = "flux_watchlists.json";
    public const int MaxLists = 10;
    public const int MaxItems = 10;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public List<WatchList> Lists { get; set; } = [];

    /// <summary>The list the board shows; null or an id no list has means all tickers.</summary>
    public string? SelectedId { get; set; }

    [JsonIgnore]
    public WatchList? Selected => Find(SelectedId);

    [JsonIgnore]
    public bool IsAll => Selected is null;

    public void SelectAll() => SelectedId = null;

    /// <summary>The stored lists; a missing or unreadable file gives none.</summary>
    public static WatchLists Load(string? dataRoot)
    {
        try
        {
            var path = string.IsNullOrWhiteSpace(dataRoot) ? null : Path.Combine(dataRoot, FileName);
            if (path is null || !File.Exists(path)) return new WatchLists();
            return JsonSerializer.Deserialize<WatchLists>(File.ReadAllText(path), Json) ?? new WatchLists();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new WatchLists();
        }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(Path.Combine(dataRoot, FileName), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Adds an empty list and shows it on the board.</summary>
    public WatchList AddList(string name)
    {
        if (Lists.Count >= MaxLists) throw new InvalidOperationException($"You can have at most {MaxLists} watchlists.");
        var list = new WatchList { Id = Guid.NewGuid().ToString("N")[..8], Name = name.Trim() };
        Lists.Add(list);
        SelectedId = list.Id;
        return list;
    }

    /// <summary>Removes a list; the board goes back to all tickers when it was showing it.</summary>
    public void RemoveList(string id)
    {
        Lists.RemoveAll(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(SelectedId, id, StringComparison.OrdinalIgnoreCase)) SelectAll();
    }

    /// <summary>Adds a ticker with its icon, or changes the icon of one already on the list.</summary>
    public void AddItem(string listId, string ticker, string glyph, string color)
    {
        var list = Find(listId) ?? throw new ArgumentException("No such watchlist.", nameof(listId));
        ticker = ticker.Trim().ToUpperInvariant();
        var item = list.Items.FirstOrDefault(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            if (list.Items.Count >= MaxItems) throw new InvalidOperationException($"A watchlist holds at most {MaxItems} tickers.");
            list.Items.Add(item = new WatchListItem { Ticker = ticker });
        }
        item.Glyph = glyph;
        item.Color = color;
    }

    public void RemoveItem(string listId, string ticker) =>
        Find(listId)?.Items.RemoveAll(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase));

    /// <summary>The board's tickers: the whole pool, or the selected list's tickers (list order) that are in the pool.</summary>
    public IEnumerable<string> TickersToShow(IEnumerable<string> pool)
    {
        if (Selected is not { } list) return pool;
        var have = pool.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return list.Items.Select(i => i.Ticker).Where(have.Contains);
    }

    /// <summary>The ticker's icon: from the shown list when it is there, else from the first list holding it.</summary>
    public WatchListItem? IconFor(string ticker) =>
        (Selected is { } shown ? Lists.Prepend(shown) : Lists)
            .SelectMany(l => l.Items)
            .FirstOrDefault(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase));

    /// <summary>Names of the lists holding the ticker, in list order.</summary>
    public IReadOnlyList<string> ListsContaining(string ticker) =>
        Lists.Where(l => l.Items.Any(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase)))
            .Select(l => l.Name).ToList();

    private WatchList? Find(string? id) =>
        id is null ? null : Lists.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));
}
