using System.Globalization;
using JalteTo.Core.Market;

namespace JalteTo.Core.Simulation;

/// <summary>
/// One system change: the direction it moves in plus the value it sets.
/// </summary>
public sealed record SimChange(SimKind Kind, string Value);

/// <summary>
/// One system version — the original setup, or a set of changes applied to it: the complete setup
/// definition tested (<see cref="Def"/>), its label and the round that produced it.
/// </summary>
public sealed class SimVersion
{
    public string Id { get; init; } = "orig";
    public IReadOnlyList<SimChange> Changes { get; init; } = System.Array.Empty<SimChange>();
    public SetupDefinition Def { get; init; } = new();
    public string Label { get; init; } = "Original";

    /// <summary>Why this refinement was tried — set on refined versions, null otherwise.</summary>
    public string? Why { get; set; }

    /// <summary>The refine round that produced this version; 0 for the originals version and the
    /// predefined versions, 1-based for refined ones.</summary>
    public int Round { get; init; }

    /// <summary>A version with no changes is the original definition itself.</summary>
    public bool IsOriginal => Changes.Count == 0;
}

/// <summary>
/// Builds the system versions being compared: the original, the single-change versions
/// (<see cref="Singles"/>), and versions refined from the best one — the neighborhood around the
/// best performers, then combinations of the changes that helped.
/// A version is a set of changes (<see cref="SimChange"/>) applied to the original definition.
/// Targets and fail levels are rounded to 0.05.
/// </summary>
public static class SimVariations
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// This is shared across all runs and incremented atomically, so version ids stay unique across
    /// threads until ResetNumbers is called.
    /// </summary>
    private static int _next;

    public static readonly int[] CycleMinScores = { 40, 50, 60, 70 };
    public static readonly int[] CycleMaxScores = { 30, 40, 50 };

    private static readonly HashSet<string> CatalogIds =
        SetupConditionIds.Catalog.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Round a percent value to a multiple of 0.05, never below 0.05.</summary>
    private static decimal Round05(decimal v) =>
        Math.Max(0.05m, Math.Round(v * 20m, MidpointRounding.AwayFromZero) / 20m);

    /// <summary>Apply the changes to the base definition.</summary>
    public static SetupDefinition Apply(SetupDefinition baseDef, IEnumerable<SimChange> changes)
    {
        // Each applied definition gets a fresh 8-character id and is always active, even when the
        // base definition is not. Conditions are copied into a new list so that Add and Drop leave
        // the base untouched.
        var d = new SetupDefinition
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = baseDef.Name,
            Glyph = baseDef.Glyph,
            Color = baseDef.Color,
            Conditions = baseDef.Conditions.ToList(),
            Direction = baseDef.Direction,
            ExpectedMovePct = baseDef.ExpectedMovePct,
            FailurePct = baseDef.FailurePct,
            EvaluationPeriod = baseDef.EvaluationPeriod,
            Active = true,
            CooldownMinutes = baseDef.CooldownMinutes,
            StartTime = baseDef.StartTime,
            StopTime = baseDef.StopTime,
            Market = baseDef.Market,
            Cycle = baseDef.Cycle,
            CycleMin = baseDef.CycleMin,
        };
        // Add changes are applied before all others (false sorts first), so a Drop in the same set
        // sees the added conditions. Because OrderBy is stable, the other changes keep their given
        // order, and a later change of the same kind overrides an earlier one.
        foreach (var c in changes.OrderBy(x => x.Kind is not SimKind.Add))
        {
            switch (c.Kind)
            {
                case SimKind.Target:
                    // Values that fail to parse or are not positive leave the base target in
                    // place. Parsed values are capped at 1000.
                    if (decimal.TryParse(c.Value, NumberStyles.Any, Inv, out var target) && target > 0m)
                        d.ExpectedMovePct = Math.Min(target, 1000m);
                    break;
                case SimKind.Fail:
                    // Zero is accepted here and turns the fail level off, unlike the target.
                    // Negative or unparsable values are ignored.
                    if (decimal.TryParse(c.Value, NumberStyles.Any, Inv, out var fail) && fail >= 0m)
                        d.FailurePct = Math.Min(fail, 1000m);
                    break;
                case SimKind.Window:
                    if (Enum.TryParse<SetupEvalPeriod>(c.Value, true, out var window)) d.EvaluationPeriod = window;
                    break;
                case SimKind.Start:
                    if (SetupSchedule.SetupStartOptions.Contains(c.Value)) d.StartTime = c.Value;
                    break;
                case SimKind.Stop:
                    if (SetupSchedule.SetupStopOptions.Contains(c.Value)) d.StopTime = c.Value;
                    break;
                case SimKind.Market:
                    if (Enum.TryParse<MarketFilter>(c.Value, true, out var market)) d.Market = market;
                    break;
                case SimKind.Cycle:
                    // "minNN"/"maxNN" values set both the cycle kind and the score. Plain filter
                    // names set only the kind and keep the base CycleMin.
                    var score = CycleScoreValue(c.Value);
                    if (score is not null)
                    {
                        d.Cycle = score.Value.Kind;
                        d.CycleMin = score.Value.Score;
                    }
                    else if (Enum.TryParse<CycleFilter>(c.Value, true, out var cycle))
                    {
                        d.Cycle = cycle;
                    }
                    break;
                case SimKind.Cooldown:
                    // A negative or unparsable cooldown is ignored. Otherwise the cooldown is
                    // capped at 240 minutes.
                    if (int.TryParse(c.Value, NumberStyles.Integer, Inv, out var cd) && cd >= 0)
                        d.CooldownMinutes = Math.Min(cd, 240);
                    break;
                case SimKind.Add:
                    // An empty value is ignored. A condition that is already present, compared
                    // case-insensitively, is not added twice.
                    if (c.Value.Length > 0 && !d.Conditions.Contains(c.Value, StringComparer.OrdinalIgnoreCase))
                        d.Conditions.Add(c.Value);
                    break;
                case SimKind.Drop:
                    // A Drop is skipped when only one condition is left, so the last condition is
                    // never removed. Every case-insensitive match of the value is removed.
                    if (d.Conditions.Count > 1)
                        d.Conditions.RemoveAll(x => string.Equals(x, c.Value, StringComparison.OrdinalIgnoreCase));
                    break;
            }
        }
        return d;
    }

    /// <summary>Human description of one change.</summary>
    public static string Describe(SimChange c) => c.Kind switch
    {
        SimKind.Target => "target " + c.Value + "%",
        SimKind.Fail => c.Value is "0" or "0.0" ? "no fail level" : "fail " + c.Value + "%",
        SimKind.Window => "window " + (Enum.TryParse<SetupEvalPeriod>(c.Value, true, out var w) ? SetupEvaluation.Label(w) : c.Value),
        SimKind.Start => "start " + SetupSchedule.Label(c.Value),
        SimKind.Stop => "stop " + SetupSchedule.Label(c.Value),
        SimKind.Market => Enum.TryParse<MarketFilter>(c.Value, true, out var m) ? MarketMood.Label(m) : c.Value,
        SimKind.Cycle => CycleScoreValue(c.Value) is { } score ? CycleBoard.Short(score.Kind, score.Score)
            : Enum.TryParse<CycleFilter>(c.Value, true, out var cy) ? CycleBoard.Label(cy, 70)
            : c.Value,
        SimKind.Cooldown => "cooldown " + c.Value + " min",
        SimKind.Drop => "drop " + ConvergenceIndicators.Label(c.Value),
        SimKind.Add => "add " + ConvergenceIndicators.Label(c.Value),
        _ => c.Value,
    };

    /// <summary>The score of a min<em>nn</em> / max<em>nn</em> cycle value, or null when the value is
    /// one of the plain cycle filters ("Friendly", "NotAgainst", "Ignore").</summary>
    public static (CycleFilter Kind, int Score)? CycleScoreValue(string? value)
    {
        var v = (value ?? "").Trim();
        // At least one character must follow the three-letter prefix. For example, "min60" gives
        // (MinScore, 60) and "max150" is clamped to (MaxScore, 100). Values like "Friendly" fail
        // the parse and return null.
        if (v.Length > 3 && int.TryParse(v[3..], NumberStyles.Integer, Inv, out var score))
        {
            if (v.StartsWith("min", StringComparison.OrdinalIgnoreCase)) return (CycleFilter.MinScore, Math.Clamp(score, 0, 100));
            if (v.StartsWith("max", StringComparison.OrdinalIgnoreCase)) return (CycleFilter.MaxScore, Math.Clamp(score, 0, 100));
        }
        return null;
    }

    /// <summary>Human description of a whole version.</summary>
    public static string Describe(IReadOnlyList<SimChange> changes) =>
        changes.Count == 0 ? "Original" : string.Join(" · ", changes.Select(Describe));

    /// <summary>Build a version with a ready label.</summary>
    public static SimVersion Version(SetupDefinition baseDef, IReadOnlyList<SimChange> changes, int round, string? why = null) =>
        new()
        {
            Id = changes.Count == 0 ? "orig" : "V" + Interlocked.Increment(ref _next).ToString(Inv),
            Changes = changes,
            Def = Apply(baseDef, changes),
            Label = Describe(changes),
            Why = why,
            Round = round,
        };

    /// <summary>Restart the refined-version numbering (a new run).</summary>
    public static void ResetNumbers() => _next = 0;

    /// <summary>Stable key of a set of changes, ignoring their order.</summary>
    public static string Key(IEnumerable<SimChange> changes) =>
        string.Join("|", changes.Select(c => c.Kind + "=" + c.Value.ToLowerInvariant()).Order(StringComparer.Ordinal));

    /// <summary>The single-change versions (universe order) — one change at a time around the best.</summary>
    public static List<IReadOnlyList<SimChange>> Singles(SetupDefinition b, bool allowNoStop = false)
    {
        var list = new List<IReadOnlyList<SimChange>>();
        void Add(SimKind k, string v) => list.Add(new List<SimChange> { new(k, v) });
        // If the base has no target, 0.4 is used as the base target. For example, with a 0.4
        // target the factors give 0.2, 0.3, 0.5 and 0.6.
        var baseTarget = b.ExpectedMovePct > 0m ? b.ExpectedMovePct : 0.4m;
        foreach (var t in new[] { 0.5m, 0.75m, 1.25m, 1.5m })
        {
            var v = Round05(baseTarget * t);
            if (v != baseTarget) Add(SimKind.Target, v.ToString("0.##", Inv));
        }
        var baseFail = b.FailurePct;
        // Without a base fail level, only one fail value is offered: 75% of the target, for
        // example 0.3 for a 0.4 target. With a fail level of 0.3, the factors give 0.2, 0.4 and
        // 0.5.
        decimal[] failTicks = baseFail > 0m ? new[] { 0.67m, 1.33m, 1.67m } : new[] { Round05(baseTarget * 0.75m) };
        foreach (var t in failTicks)
        {
            var v = baseFail > 0m ? Round05(baseFail * t) : Round05(baseTarget * 0.75m);
            if (v != baseFail) Add(SimKind.Fail, v.ToString("0.##", Inv));
        }
        if (baseFail > 0m && allowNoStop) Add(SimKind.Fail, "0");    // the optional fail level off
        foreach (var p in new[] { SetupEvalPeriod.Min15, SetupEvalPeriod.Min30, SetupEvalPeriod.Hour1, SetupEvalPeriod.Hour2, SetupEvalPeriod.EndOfDay })
            if (p != b.EvaluationPeriod) Add(SimKind.Window, p.ToString());
        foreach (var s in new[] { "09:45", "10:15", "10:30", "11:00" })
            if (s != b.StartTime) Add(SimKind.Start, s);
        foreach (var s in new[] { "12:00", "14:00", "15:00" })
            if (s != b.StopTime) Add(SimKind.Stop, s);
        foreach (var f in new[] { MarketFilter.Ignore, MarketFilter.Up, MarketFilter.Down })
            if (f != b.Market) Add(SimKind.Market, f.ToString());
        var cycleFilters = new List<string> { CycleFilter.Friendly.ToString(), CycleFilter.NotAgainst.ToString(), CycleFilter.Ignore.ToString() };
        cycleFilters.AddRange(CycleMinScores.Select(n => "min" + n.ToString(Inv)));
        cycleFilters.AddRange(CycleMaxScores.Select(n => "max" + n.ToString(Inv)));
        foreach (var filter in cycleFilters)
        {
            // A score filter counts as the same only when both the kind and the score match. A
            // plain filter only needs the kind to match.
            var same = CycleScoreValue(filter) is { } score
                ? b.Cycle == score.Kind && b.CycleMin == score.Score
                : Enum.TryParse<CycleFilter>(filter, true, out var cycle) && b.Cycle == cycle;
            if (!same) Add(SimKind.Cycle, filter);
        }
        foreach (var cd in new[] { 0, 15, 60 })
            if (cd != b.CooldownMinutes) Add(SimKind.Cooldown, cd.ToString(Inv));
        // A condition can only be dropped when at least two exist, which matches the guard in
        // Apply.
        if (b.Conditions.Count > 1)
            foreach (var cond in b.Conditions) Add(SimKind.Drop, cond);
        return list;
    }

    /// <summary>
    /// Variations around a best version: its numeric setup values (target, fail) one step each way,
    /// each change shown on its own.
    /// </summary>
    public static List<IReadOnlyList<SimChange>> Neighbors(IReadOnlyList<SimChange> best)
    {
        var list = new List<IReadOnlyList<SimChange>>();
        foreach (var ch in best)
        {
            if (ch.Kind is not (SimKind.Target or SimKind.Fail)) continue;
            if (!decimal.TryParse(ch.Value, NumberStyles.Any, Inv, out var v) || v <= 0m) continue;
            foreach (var delta in new[] { -0.05m, 0.05m })
            {
                // Round05 floors the result at 0.05, so at 0.05 a -0.05 step gives 0.05 again.
                // That equals v and is skipped.
                var nv = Round05(v + delta);
                if (nv == v) continue;
                // The change is matched by reference, so only this exact instance is replaced,
                // even if an equal change appears elsewhere in the set.
                list.Add(best.Select(x => ReferenceEquals(x, ch) ? x with { Value = nv.ToString("0.##", Inv) } : x).ToList());
            }
        }
        return list;
    }

    /// <summary>
    /// Combination versions of the best ones: every pair merged, and the top three merged — only
    /// conflict-free merges (two changes of the same kind do not combine).
    /// </summary>
    public static List<IReadOnlyList<SimChange>> Combos(IReadOnlyList<IReadOnlyList<SimChange>> top)
    {
        var list = new List<IReadOnlyList<SimChange>>();
        for (var i = 0; i < top.Count; i++)
            for (var j = i + 1; j < top.Count; j++)
            {
                var c = Merge(top[i], top[j]);
                if (c is not null) list.Add(c);
            }
        if (top.Count >= 3)
        {
            // If the first pair conflicts, the triple falls back to merging only top[2], which
            // duplicates that single version.
            var c3 = Merge(Merge(top[0], top[1]) ?? Array.Empty<SimChange>(), top[2]);
            if (c3 is not null) list.Add(c3);
        }
        return list;
    }

    /// <summary>Merge two change sets; null when they conflict (same kind set twice).</summary>
    public static IReadOnlyList<SimChange>? Merge(IReadOnlyList<SimChange> a, IReadOnlyList<SimChange> b)
    {
        foreach (var c in b)
        {
            // Add and Drop never conflict, since several conditions can be added or dropped
            // together. Any other kind already present in a blocks the merge.
            if (c.Kind is SimKind.Add or SimKind.Drop) continue;
            if (a.Any(x => x.Kind == c.Kind)) return null;
        }
        // Distinct works on record equality, so identical Add or Drop changes present in both sets
        // appear only once.
        return a.Concat(b).Distinct().ToList();
    }

    /// <summary>Does this condition fit the direction? Trade conditions only with the matching one.</summary>
    public static bool Fits(SetupDirection direction, string id)
    {
        var bias = SetupConditionIds.Bias(id);
        return direction switch
        {
            SetupDirection.Up => bias is not SetupBias.Bear,
            SetupDirection.Down => bias is not SetupBias.Bull,
            _ => bias is SetupBias.Neutral,
        };
    }

    /// <summary>Condition IDs that may be added to a setup (catalog only, no duplicates).</summary>
    public static List<string> AddCandidates(SetupDefinition b, IEnumerable<string> ids) =>
        ids.Where(id => CatalogIds.Contains(id) && !b.Conditions.Contains(id, StringComparer.OrdinalIgnoreCase) && Fits(b.Direction, id))
           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Precision refinement around a seed: the target and fail values ±0.05/0.1 again, the seed set
    /// with each of its changes left out, and the seed set plus each single-change version one at a time.
    /// </summary>
    public static List<IReadOnlyList<SimChange>> Refine(IReadOnlyList<SimChange> seed, IReadOnlyList<IReadOnlyList<SimChange>> singles)
    {
        var list = new List<IReadOnlyList<SimChange>>();
        // The seed's own key is seeded into the set so that no variant identical to the seed is
        // returned, and duplicates between candidates are dropped.
        var seen = new HashSet<string> { Key(seed) };
        void Add(IReadOnlyList<SimChange> changes)
        {
            if (changes.Count == 0) return;
            if (seen.Add(Key(changes))) list.Add(changes);
        }
        var values = seed.Where(x => x.Kind is SimKind.Target or SimKind.Fail).ToList();
        foreach (var ch in values)
        {
            if (!decimal.TryParse(ch.Value, NumberStyles.Any, Inv, out var v) || v <= 0m) continue;
            foreach (var delta in new[] { -0.1m, -0.05m, 0.05m, 0.1m })
            {
                var nv = Round05(v + delta);
                if (nv <= 0m || nv == v) continue;
                Add(seed.Select(x => ReferenceEquals(x, ch) ? x with { Value = nv.ToString("0.##", Inv) } : x).ToList());
            }
        }
        // A single-change seed is not reduced, because removing its only change would give the
        // original, which is already compared.
        if (seed.Count > 1)
            foreach (var s in seed) Add(seed.Where(x => !ReferenceEquals(x, s)).ToList());
        foreach (var s in singles.Where(x => x.Count == 1))
        {
            var add = s[0];
            if (add.Kind is SimKind.Add or SimKind.Drop)
            {
                // Condition changes are added on top of the seed's changes and skipped if the same
                // change is already there.
                if (!seed.Contains(add)) Add(seed.Append(add).ToList());     // add the condition to the set
            }
            else
            {
                // For any other kind, an existing change of the same kind is replaced rather than
                // stacked, so the merged set never conflicts.
                Add(seed.Where(x => x.Kind != add.Kind).Append(add).ToList()); // swap the single setup value in
            }
        }
        return list;
    }
}
