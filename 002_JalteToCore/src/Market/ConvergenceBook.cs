using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// <summary>
/// The user's convergence cubes plus the widget's view choices and the book-wide start/stop
/// window, saved to convergence.json in the data folder.
/// </summary>
public sealed class ConvergenceBook
{
    /// <summary>
    /// Enums are written as camelCase names; integers still read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public List<ConvergenceCube> Cubes { get; set; } = new();
    /// <summary>How many runs the widget lists; 0 = all.</summary>
    public int DisplayRows { get; set; } = 50;
    /// <summary>The widget's status filter key ("all" = every run).</summary>
    public string DisplayStatus { get; set; } = "all";
    /// <summary>No new cube starts before this Eastern time (HH:mm).</summary>
    public string StartEt { get; set; } = "09:45";
    /// <summary>No new cube starts from this Eastern time on (HH:mm).</summary>
    public string StopEt { get; set; } = "15:30";

    [JsonIgnore]
    public TimeOnly Start => ConvergenceCube.ParseTime(StartEt) ?? new TimeOnly(9, 45);
    [JsonIgnore]
    public TimeOnly Stop => ConvergenceCube.ParseTime(StopEt) ?? new TimeOnly(15, 30);

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "convergence.json");

    /// <summary>No file yet gives an empty book; every loaded cube is normalized.</summary>
    public static ConvergenceBook Load(string dataRoot)
    {
        var path = FilePath(dataRoot);
        if (!File.Exists(path)) return new ConvergenceBook();
        var book = JsonSerializer.Deserialize<ConvergenceBook>(File.ReadAllText(path), Json) ?? new ConvergenceBook();
        book.Cubes ??= new();
        book.Cubes.RemoveAll(c => c is null);
        foreach (var cube in book.Cubes)
            cube.Normalize();
        return book;
    }

    /// <summary>Writes to a temp file and moves it over the book, so a crash keeps the old one whole.</summary>
    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        var path = FilePath(dataRoot);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>A deep copy for editing; the original is untouched until the copy is applied.</summary>
    public ConvergenceBook Clone() =>
        JsonSerializer.Deserialize<ConvergenceBook>(JsonSerializer.Serialize(this, Json), Json)!;

    /// <summary>The demo book: one bullish cube (TOP bb_bull, two L2 steps, BOTTOM wc_above,
    /// +1.00% in 30 minutes, fail −0.70%), inactive until the demo switches it on.</summary>
    public static ConvergenceBook Demo()
    {
        static ConvergenceSet Set(int required, params string[] ids) => new()
        {
            Required = required,
            Faces = ids.Select((id, i) => (ConvergenceSet.Sides[i], id))
                .ToDictionary(p => p.Item1, p => p.id, StringComparer.OrdinalIgnoreCase),
        };
        var cube = new ConvergenceCube
        {
            Id = "bullconv", Name = "Bullish Confluence", Glyph = "🐂", Color = "#3DDC84",
            Top = "bb_bull", Bottom = "wc_above",
            Sets =
            {
                Set(2, "en_bull", "val_bounce", "vah_flip", "vl_near"),
                Set(3, "wr_oversold", "sm_above_both", "rs_oversold", "sr_leading"),
                Set(1, "c5_pos_alpha", "br_low", "m_below"),
            },
            // Step 1 is the first set; step 2 is either of the others.
            Links = { ConvergenceCube.Next, ConvergenceCube.Or },
            WindowMinutes = 30, Direction = ConvergenceDirection.Up,
            ExpectedPct = 1m, FailPct = 0.7m, EvalMinutes = 30,
        };
        cube.Normalize();
        return new ConvergenceBook { Cubes = { cube } };
    }
}
