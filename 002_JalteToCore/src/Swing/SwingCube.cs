using System.Globalization;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Swing;

/// <summary>
/// One swing strategy: an L1 start condition (<see cref="Top"/>), up to three L2 condition sets
/// joined by <see cref="Links"/> ("or" keeps the next set in the same step, "next" starts a new
/// step), an L3 entry condition (<see cref="Bottom"/>) and the target/fail map scored after entry.
/// </summary>
public sealed class SwingCube
{
    public const int MaxSets = 3;

    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "Swing";
    public string Glyph { get; set; } = "🗓";
    public string Color { get; set; } = "#7B6CF6";
    public bool Active { get; set; }
    public SwingDirection Direction { get; set; }
    public SwingCondition? Top { get; set; }
    public List<SwingSet> Sets { get; set; } = new() { new SwingSet() };
    /// <summary>The link after each set but the last: "next" or "or".</summary>
    public List<string> Links { get; set; } = new();
    public SwingCounting Counting { get; set; }
    public SwingCondition? Bottom { get; set; }
    /// <summary>Days (sessions for stocks) after L1 in which L3 must be reached.</summary>
    public int WindowDays { get; set; } = 5;
    /// <summary>Extra hours on the window, crypto only.</summary>
    public int WindowHours { get; set; }
    public SwingTargetMode TargetMode { get; set; }
    public decimal TargetAtr { get; set; } = 2m;
    public decimal FailAtr { get; set; } = 1m;
    public decimal TargetPct { get; set; } = 5m;
    public decimal FailPct { get; set; } = 2.5m;
    public SwingTf AtrTf { get; set; } = SwingTf.D1;
    /// <summary>Days (sessions for stocks) an entry is scored before it times out.</summary>
    public int EvalDays { get; set; } = 10;
    public SwingStopStyle Stop { get; set; }
    public decimal TrailAtr { get; set; } = 1.5m;
    public decimal TrailAfterAtr { get; set; } = 1m;
    public SwingApplies AppliesTo { get; set; }
    /// <summary>Watch again right after a result instead of waiting out the cooldown.</summary>
    public bool Rearm { get; set; }
    public int CooldownDays { get; set; } = 3;

    /// <summary>A cube can run once it has both its L1 and its L3 condition.</summary>
    [JsonIgnore] public bool IsReady => Top != null && Bottom != null;

    /// <summary>The ladder in one line, e.g. "↑ L1 → 2/3 or 1/2 → 1/1 → L3".</summary>
    [JsonIgnore] public string Shape =>
        (Direction == SwingDirection.Down ? "↓ " : "↑ ") + string.Join(" → ",
            new[] { "L1" }
            .Concat(Steps().Select(step => string.Join(" or ", step.Select(i =>
                Sets[i].EffectiveRequired.ToString(CultureInfo.InvariantCulture) + "/" +
                Sets[i].Conditions.Count.ToString(CultureInfo.InvariantCulture)))))
            .Append("L3"));

    public bool AppliesToSymbol(bool isCrypto) => AppliesTo switch
    {
        SwingApplies.Crypto => isCrypto,
        SwingApplies.Stocks => !isCrypto,
        _ => true,
    };

    /// <summary>The links padded or cut to one per gap between sets; anything but "next" reads "or".</summary>
    public List<string> NormLinks()
    {
        var count = Math.Max(0, (Sets?.Count ?? 0) - 1);
        return Enumerable.Range(0, count)
            .Select(i => Links != null && i < Links.Count && string.Equals(Links[i], "next", StringComparison.OrdinalIgnoreCase) ? "next" : "or")
            .ToList();
    }

    /// <summary>The L2 steps in order, each the indexes of the sets any of which releases it.
    /// Sets without conditions are skipped, and a step left empty is dropped.</summary>
    public List<List<int>> Steps()
    {
        var steps = new List<List<int>>();
        var links = NormLinks();
        var cur = new List<int>();
        for (int i = 0; i < (Sets?.Count ?? 0); i++)
        {
            if (i > 0 && links[i - 1] == "next" && cur.Count > 0) { steps.Add(cur); cur = new List<int>(); }
            if (Sets![i] is { EffectiveRequired: > 0 }) cur.Add(i);
        }
        if (cur.Count > 0) steps.Add(cur);
        return steps;
    }

    /// <summary>Whether any of the cube's conditions reads the given building block.</summary>
    public bool Uses(string id) =>
        new[] { Top, Bottom }.Concat(Sets.SelectMany(s => s.Conditions)).Any(c => c?.Id == id);

    public SwingCube Clone()
    {
        var c = (SwingCube)MemberwiseClone();
        c.Top = Top?.Clone();
        c.Bottom = Bottom?.Clone();
        c.Sets = (Sets ?? new List<SwingSet>()).Where(s => s != null).Select(s => s.Clone()).ToList();
        c.Links = new List<string>(Links ?? new List<string>());
        return c;
    }

    /// <summary>Repairs a loaded or pasted cube: nulls filled, lists capped, conditions and numbers
    /// held inside the ranges the editor offers, unknown enum values reset.</summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = Guid.NewGuid().ToString("N")[..10];
        Name ??= "Swing"; Glyph ??= "🗓"; Color ??= "#7B6CF6";
        Sets = (Sets ?? new List<SwingSet>()).Where(s => s != null).Take(MaxSets).ToList();
        foreach (var s in Sets)
        {
            s.Conditions = (s.Conditions ?? new List<SwingCondition>()).Where(c => c != null).Take(SwingSet.MaxConditions).ToList();
            s.Conditions.ForEach(SwingCatalog.Clamp);
            s.Required = Math.Clamp(s.Required, 1, SwingSet.MaxConditions);
        }
        if (Top != null) SwingCatalog.Clamp(Top);
        if (Bottom != null) SwingCatalog.Clamp(Bottom);
        Links = NormLinks();
        WindowDays = Math.Clamp(WindowDays, 1, 30);
        WindowHours = Math.Clamp(WindowHours, 0, 23);
        EvalDays = Math.Clamp(EvalDays, 1, 60);
        CooldownDays = Math.Clamp(CooldownDays, 0, 60);
        TargetPct = Math.Clamp(TargetPct, 0.1m, 100m);
        FailPct = Math.Clamp(FailPct, 0.1m, 100m);
        TargetAtr = Math.Clamp(TargetAtr, 0.1m, 20m);
        FailAtr = Math.Clamp(FailAtr, 0.1m, 20m);
        TrailAtr = Math.Clamp(TrailAtr, 0.1m, 10m);
        TrailAfterAtr = Math.Clamp(TrailAfterAtr, 0m, 20m);
        if (!Enum.IsDefined(Direction)) Direction = default;
        if (!Enum.IsDefined(Counting)) Counting = default;
        if (!Enum.IsDefined(TargetMode)) TargetMode = default;
        if (!Enum.IsDefined(AtrTf)) AtrTf = SwingTf.D1;
        if (!Enum.IsDefined(Stop)) Stop = default;
        if (!Enum.IsDefined(AppliesTo)) AppliesTo = default;
    }
}
