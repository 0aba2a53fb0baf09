namespace JalteTo.Core.Commentary;

/// <summary>
/// Which avatar set to show: a mood after each line (excited/disappointed…), held for a while so the picture doesn't jitter, and back to a calm set when nothing's being said. With more than one set available it won't show the same set twice running — and with an <see cref="Allowed"/> list it prefers the sets on that list.
/// </summary>
public sealed class AvatarPicker(int seed = 0)
{
    /// <summary>
    /// A seed of 0 means a time-seeded generator; any other seed repeats the same choices for
    /// tests.
    /// </summary>
    private readonly Random _rng = seed == 0 ? new Random() : new Random(seed);

    /// <summary>The set on screen now (null until something picks one).</summary>
    public int? Current { get; private set; }
    /// <summary>The mood the current set is showing.</summary>
    public string CurrentMood { get; private set; } = "calm";
    /// <summary>When the current set was chosen.</summary>
    public DateTimeOffset Since { get; private set; } = DateTimeOffset.MinValue;
    /// <summary>How long a set is held before a mild mood may switch it (25 seconds).</summary>
    public double HoldSeconds { get; set; } = 25;
    /// <summary>How long after the last line a mood is held before settling back to calm (60 seconds).</summary>
    public double CalmAfterSeconds { get; set; } = 60;
    /// <summary>Every N minutes while idle in a calm set, try another calm set (0 = off).</summary>
    public double RotateMinutes { get; set; }
    /// <summary>The set numbers to show (empty = all of them).</summary>
    public HashSet<int> Allowed { get; set; } = [];

    private List<AvatarSet> Candidates(IReadOnlyList<AvatarSet> sets, string mood)
    {
        var canon = AvatarMood.Canon(mood);
        var list = sets.Where(s => AvatarMood.Canon(s.Mood) == canon).ToList();
        // The "sets to show" picker limits the pool — unless none of the chosen numbers match, in which case the mood wins over the picker.
        if (Allowed.Count > 0 && list.Any(s => Allowed.Contains(s.Number))) list = [.. list.Where(s => Allowed.Contains(s.Number))];
        return list;
    }

    /// <summary>Which set (number) the avatar should show for this line, and remember that it's on screen. Null when there are no sets.</summary>
    public int? ForLine(IReadOnlyList<AvatarSet> sets, string mood, DateTimeOffset now)
    {
        if (sets.Count == 0) return Current = null;
        var canon = AvatarMood.Canon(mood);
        var pool = Candidates(sets, canon);
        // A mood with no matching set keeps the current set when it is still present, else swaps
        // to a calm set.
        if (pool.Count == 0 && canon != "calm") return Keep(sets, now);
        if (pool.Count == 0) return Keep(sets, now); // none of the sets show this mood, so the current set stays
        var cur = Current;
        // Staying on the same set is preferred over a swap, even when the hold has run out.
        if (cur != null && pool.Any(s => s.Number == cur))
        {
            // The live set already fits; a mood other than calm restarts its hold, calm simply keeps it.
            if (canon != "calm") { CurrentMood = canon; Since = now; }
            return cur;
        }
        // Mild moods wait out the hold; excited, disappointed, laughing and surprised switch at
        // once.
        if (Current != null && (now - Since).TotalSeconds < HoldSeconds && !AvatarMood.Strong(canon)) return Current;
        return Swap(pool, canon, now);
    }

    /// <summary>Which set the idle avatar should show between lines (after settling back to calm), or null to leave it until the next line.</summary>
    public int? Idle(IReadOnlyList<AvatarSet> sets, DateTimeOffset now)
    {
        if (sets.Count == 0) return null;
        if (Current == null) return Swap(Calm(sets), "calm", now);

        // A while after the last line, settle back to the calm set instead of holding the last mood.
        if (CurrentMood != "calm" && (now - Since).TotalSeconds >= CalmAfterSeconds)
        {
            var calm = Calm(sets);
            // When the current set is already calm, only the mood resets; the picture stays and
            // null means no change.
            if (calm.Any(s => s.Number == Current)) return Settle(now);
            return Swap(calm, "calm", now);
        }

        if (CurrentMood == "calm" && RotateMinutes > 0)
        {
            if ((now - Since).TotalMinutes >= RotateMinutes)
            {
                var others = Calm(sets).Where(s => s.Number != Current).ToList();
                // A single calm set cannot rotate, so nothing changes.
                if (others.Count <= 0) return null;
                return Swap(others, "calm", now);
            }
        }
        return null;
    }

    private int? Settle(DateTimeOffset now) { CurrentMood = "calm"; Since = now; return null; }

    /// <summary>Calm-mood candidates, falling back to the allowed sets (or all sets) when there are none.</summary>
    private List<AvatarSet> Calm(IReadOnlyList<AvatarSet> sets)
    {
        var c = Candidates(sets, "calm");
        if (c.Count > 0) return c;
        return (Allowed.Count > 0 && sets.Any(s => Allowed.Contains(s.Number))) ? [.. sets.Where(s => Allowed.Contains(s.Number))] : [.. sets];
    }

    private int? Keep(IReadOnlyList<AvatarSet> sets, DateTimeOffset now) => Current != null && sets.Any(s => s.Number == Current) ? Current : Swap(Calm(sets), "calm", now);

    private int? Swap(List<AvatarSet> from, string mood, DateTimeOffset now)
    {
        if (from.Count == 0) return Current;
        // With two or more sets the current one is excluded; the count leaves at least one because
        // every set number is distinct and at most one equals Current.
        var pick = from.Count == 1 ? from[0] : from.Where(s => s.Number != Current).ElementAt(_rng.Next(from.Count(s => s.Number != Current)));
        Current = pick.Number;
        CurrentMood = AvatarMood.Canon(mood);
        Since = now;
        return Current;
    }

    public void Reset() { Current = null; CurrentMood = "calm"; Since = DateTimeOffset.MinValue; }
}
