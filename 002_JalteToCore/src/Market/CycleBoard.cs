using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// The live cycle verdict per board ticker, and the cycle gate setups and cubes pass before
/// they fire. Directions are +1 (long), −1 (short) and 0 (either: the better side). Inside a
/// <see cref="SimClock"/> scope the replayed verdicts stand in for the live board.
/// </summary>
public static class CycleBoard
{
    private static readonly Dictionary<string, CycleVerdict> Live = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>Stores a ticker's verdict; null removes it.</summary>
    public static void Set(string ticker, CycleVerdict? verdict)
    {
        lock (Gate)
        {
            if (verdict is null) Live.Remove(ticker);
            else Live[ticker] = verdict;
        }
    }

    public static void Clear()
    {
        lock (Gate) Live.Clear();
    }

    /// <summary>Every ticker with a verdict.</summary>
    public static IReadOnlyList<(string Ticker, CycleVerdict Verdict)> All()
    {
        lock (Gate) return Board().Select(p => (p.Key, p.Value)).ToList();
    }

    private static IReadOnlyDictionary<string, CycleVerdict> Board() => SimClock.Verdicts ?? Live;

    private static CycleVerdict? For(string ticker)
    {
        lock (Gate) return Board().TryGetValue(ticker, out var v) ? v : null;
    }

    /// <summary>The score for the side; the better side's for 0; null without a verdict.</summary>
    public static int? ScoreFor(string ticker, int dir) =>
        For(ticker) is not { } v ? null : dir > 0 ? v.Long : dir < 0 ? v.Short : v.Best;

    /// <summary>Whether the cycle runs against the side; null for 0 or without a verdict.</summary>
    public static bool? AgainstFor(string ticker, int dir) =>
        For(ticker) is not { } v ? null : dir > 0 ? v.AgainstLong : dir < 0 ? v.AgainstShort : null;

    /// <summary>No gate (Ignore, or a value this version doesn't know) becomes null.</summary>
    public static CycleFilter? Normalize(CycleFilter? filter) =>
        filter is { } f && f != CycleFilter.Ignore && Enum.IsDefined(f) ? f : null;

    /// <summary>Whether the gate lets the side fire on the ticker now. A gated ticker without a
    /// verdict never passes; <paramref name="min"/> is used by the score filters only.</summary>
    public static bool Allows(CycleFilter? filter, int min, string ticker, int dir)
    {
        if (Normalize(filter) is not { } f) return true;
        if (For(ticker) is not { } v) return false;
        var score = dir > 0 ? v.Long : dir < 0 ? v.Short : v.Best;
        return f switch
        {
            CycleFilter.Friendly => CycleVerdict.Band(score) == 2,
            CycleFilter.NotAgainst => AgainstFor(ticker, dir) != true,
            CycleFilter.MinScore => score >= min,
            CycleFilter.MaxScore => score < min,
            CycleFilter.BullCycle => v.BestUp,
            CycleFilter.BearCycle => !v.BestUp,
            _ => true,
        };
    }

    public static string Label(CycleFilter? filter, int min) => Normalize(filter) switch
    {
        CycleFilter.Friendly => "Cycle fits the side (score 70+)",
        CycleFilter.NotAgainst => "Cycle not against the side",
        CycleFilter.MinScore => "Cycle score at least " + min.ToString(CultureInfo.InvariantCulture),
        CycleFilter.MaxScore => "Cycle score below " + min.ToString(CultureInfo.InvariantCulture),
        CycleFilter.BullCycle => "Bull cycle",
        CycleFilter.BearCycle => "Bear cycle",
        _ => "Any cycle",
    };

    /// <summary>A score filter in a few characters, e.g. "cycle ≥70".</summary>
    public static string Short(CycleFilter kind, int score) => kind switch
    {
        CycleFilter.MinScore => "cycle ≥" + score.ToString(CultureInfo.InvariantCulture),
        CycleFilter.MaxScore => "cycle <" + score.ToString(CultureInfo.InvariantCulture),
        _ => Label(kind, score),
    };

    /// <summary>The sentence added to an import message when the setup carries a cycle gate.</summary>
    public static string ImportNote(CycleFilter? filter, int min) =>
        Normalize(filter) is null ? "" : " It only fires when the cycle allows it: " + Label(filter, min) + ".";
}
