using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// <summary>
/// One convergence cube: a TOP indicator starts L1, the sets build L2 step by step and a
/// BOTTOM indicator completes L3, after which the move is judged against fixed targets.
/// Saved in convergence.json through <see cref="ConvergenceBook"/>.
/// </summary>
public sealed class ConvergenceCube
{
    public const string Next = "next";
    public const string Or = "or";

    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Glyph { get; set; } = "◆";
    public string Color { get; set; } = "#3DDC84";
    public bool Active { get; set; }
    /// <summary>The indicator id that starts L1.</summary>
    public string? Top { get; set; }
    /// <summary>The indicator id that completes L3.</summary>
    public string? Bottom { get; set; }
    public List<ConvergenceSet> Sets { get; set; } = new();
    /// <summary>Between set i and set i+1: "next" starts a new step, "or" keeps both sets in
    /// one step (either completes it).</summary>
    public List<string> Links { get; set; } = new();
    /// <summary>L2 and L3 must land within this many minutes of L1.</summary>
    public int WindowMinutes { get; set; } = 30;
    public ConvergenceCounting Counting { get; set; }
    public bool OneLevelPerTick { get; set; }
    public ConvergenceDirection Direction { get; set; }
    public decimal ExpectedPct { get; set; } = 1m;
    /// <summary>0 = no failure level.</summary>
    public decimal FailPct { get; set; } = 0.7m;
    /// <summary>The judging clock after completion, clamped to the close.</summary>
    public int EvalMinutes { get; set; } = 30;
    public bool Rearm { get; set; }
    public MarketFilter Market { get; set; }
    public CycleFilter? Cycle { get; set; }
    public int CycleMin { get; set; } = 70;
    /// <summary>Per-cube start/stop (HH:mm Eastern); blank = the whole session.</summary>
    public string? StartTime { get; set; }
    public string? StopTime { get; set; }
    /// <summary>Setups a shared cube carries along for its setup faces.</summary>
    public List<SetupDefinition>? ChainSetups { get; set; }

    /// <summary>Only a cube with both a TOP and a BOTTOM can run.</summary>
    [JsonIgnore]
    public bool IsReady => !string.IsNullOrWhiteSpace(Top) && !string.IsNullOrWhiteSpace(Bottom);

    /// <summary>The cube's build in one line, e.g. "L1 → 2 → 1 or 1 → L3" (sides per set).</summary>
    [JsonIgnore]
    public string Shape =>
        string.Join(" → ", new[] { "L1" }
            .Concat(Steps().Select(g => string.Join(" or ", g.Select(i => Sets[i].EffectiveRequired.ToString(CultureInfo.InvariantCulture)))))
            .Append("L3"));

    /// <summary>The links padded or cut to one per gap between sets; anything but "or" reads as "next".</summary>
    public List<string> NormLinks() =>
        Enumerable.Range(0, Math.Max(0, Sets.Count - 1))
            .Select(i => i < Links.Count && string.Equals(Links[i], Or, StringComparison.OrdinalIgnoreCase) ? Or : Next)
            .ToList();

    /// <summary>The L2 steps in order, each the set indexes that may complete it.</summary>
    public IReadOnlyList<IReadOnlyList<int>> Steps()
    {
        var steps = new List<IReadOnlyList<int>>();
        if (Sets.Count == 0) return steps;
        var links = NormLinks();
        var group = new List<int> { 0 };
        for (var i = 1; i < Sets.Count; i++)
        {
            if (links[i - 1] == Next)
            {
                steps.Add(group);
                group = new List<int>();
            }
            group.Add(i);
        }
        steps.Add(group);
        return steps;
    }

    /// <summary>Whether the cube may start levels at this Eastern clock time.</summary>
    public bool OpenAt(TimeOnly clockEt) =>
        (ParseTime(StartTime) is not { } start || clockEt >= start)
        && (ParseTime(StopTime) is not { } stop || clockEt < stop);

    /// <summary>Brings a loaded or edited cube into range: lists present, links one per gap,
    /// minutes at least 1, percentages not negative, filters canonical.</summary>
    public void Normalize()
    {
        Sets ??= new();
        foreach (var set in Sets)
            set.Faces ??= new();
        Links = NormLinks();
        Name ??= "";
        WindowMinutes = Math.Max(1, WindowMinutes);
        EvalMinutes = Math.Max(1, EvalMinutes);
        ExpectedPct = Math.Max(0m, ExpectedPct);
        FailPct = Math.Max(0m, FailPct);
        Market = MarketMood.Normalize(Market) ?? MarketFilter.Ignore;
        Cycle = CycleBoard.Normalize(Cycle);
        CycleMin = Math.Clamp(CycleMin, 0, 100);
        StartTime = ParseTime(StartTime)?.ToString("HH:mm", CultureInfo.InvariantCulture);
        StopTime = ParseTime(StopTime)?.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>A deep copy (through JSON, so nothing is shared with the original).</summary>
    public ConvergenceCube Clone() =>
        JsonSerializer.Deserialize<ConvergenceCube>(JsonSerializer.Serialize(this, ConvergenceBook.Json), ConvergenceBook.Json)!;

    internal static TimeOnly? ParseTime(string? hhmm) =>
        TimeOnly.TryParseExact((hhmm ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t : null;
}
