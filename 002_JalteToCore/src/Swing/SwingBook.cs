using System.Text.Json;

namespace JalteTo.Core.Swing;

/// <summary>The saved swing cubes plus the swing widget's display preferences (swing.json).</summary>
public sealed class SwingBook
{
    public List<SwingCube> Cubes { get; set; } = new();
    /// <summary>Minutes between bar refreshes.</summary>
    public int PollMinutes { get; set; } = 15;
    /// <summary>"open" or "results".</summary>
    public string View { get; set; } = "open";
    /// <summary>"all", "crypto" or "stocks".</summary>
    public string Kind { get; set; } = "all";
    public bool EndingSoon { get; set; }
    public bool Collapsed { get; set; }
    /// <summary>The widget was placed on the dashboard once; later saves leave the layout alone.</summary>
    public bool WidgetPlaced { get; set; }
    /// <summary>How many days of results the Results view shows.</summary>
    public int ResultDays { get; set; } = 30;

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot ?? "", "swing.json");

    /// <summary>A missing file is an empty book; a malformed one throws to the caller.</summary>
    public static SwingBook Load(string dataRoot)
    {
        var p = FilePath(dataRoot);
        if (string.IsNullOrWhiteSpace(dataRoot) || !File.Exists(p)) return new SwingBook();
        var book = JsonSerializer.Deserialize<SwingBook>(File.ReadAllText(p), SwingJson.Options) ?? new SwingBook();
        book.Cubes = (book.Cubes ?? new List<SwingCube>()).Where(c => c != null).ToList();
        foreach (var c in book.Cubes) c.Normalize();
        book.View ??= "open"; book.Kind ??= "all";
        return book;
    }

    /// <summary>Written to a temporary file and moved over, so a crash never leaves half a book.</summary>
    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        var p = FilePath(dataRoot);
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, SwingJson.Options));
        File.Move(p + ".tmp", p, overwrite: true);
    }

    public SwingBook Clone()
    {
        var b = (SwingBook)MemberwiseClone();
        b.Cubes = Cubes.Select(c => c.Clone()).ToList();
        return b;
    }

    /// <summary>Two sample cubes (inactive): a pullback in an uptrend with a three-condition L2
    /// set, and a squeeze breakout with a two-condition one.</summary>
    public static SwingBook Demo()
    {
        static SwingCondition C(string id) => SwingCatalog.Create(id);
        var pullback = new SwingCube
        {
            Id = "pullback", Name = "Pullback in uptrend", Glyph = "↩", Color = "#3DDC84",
            Top = C("above_sma"),
            Sets = new() { new SwingSet { Required = 2, Conditions = new() { C("rsi_between"), C("higher_lows"), C("volume_dryup") } } },
            Bottom = C("breakout_high"),
            WindowDays = 5, TargetMode = SwingTargetMode.Atr, TargetAtr = 2m, FailAtr = 1m, AtrTf = SwingTf.D1,
            EvalDays = 10, Stop = SwingStopStyle.Trail, TrailAtr = 1.5m, TrailAfterAtr = 1m,
        };
        var squeeze = new SwingCube
        {
            Id = "squeeze", Name = "Squeeze breakout", Glyph = "BB", Color = "#7B6CF6",
            Top = C("bb_squeeze"),
            Sets = new() { new SwingSet { Required = 1, Conditions = new() { C("range_contraction"), C("inside_bars") } } },
            Bottom = C("volume_surge"),
            WindowDays = 7, WindowHours = 12, TargetMode = SwingTargetMode.Pct, TargetPct = 6m, FailPct = 3m,
            EvalDays = 7, CooldownDays = 2,
        };
        return new SwingBook { Cubes = new() { pullback, squeeze } };
    }
}

/// <summary>What the demo swing panel shows: the sample book, a tracker holding the made-up runs,
/// each run's h1 series, and the results announced while "away".</summary>
public sealed record DemoSwingData(SwingBook Book, SwingTracker Tracker,
    IReadOnlyDictionary<string, SwingSeries> Series, IReadOnlyList<SwingEvent> Events)
{
    public IReadOnlyList<SwingEvent> Away => Events;

    public SwingSeries? SeriesFor(string symbol) =>
        symbol != null && Series.TryGetValue(symbol, out var s) ? s : null;
}
