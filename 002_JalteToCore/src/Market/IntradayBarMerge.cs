using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// One planned read: the symbols fetched from <see cref="Start"/>, either as a whole day or as a
/// delta since their last held bar.
/// </summary>
public sealed record BarFillGroup(DateTimeOffset Start, IReadOnlyList<string> Symbols, bool FullDay);

/// <summary>
/// <b>How today's held intraday chart is kept fresh between visits.</b>
///
/// Delta-fill reads only since the last bar we hold and splices:
///   - a held slot rewrites only when the new read <i>differs</i>, so a bar whose volume was still
///     accruing corrects in place while stable history is never rewritten;
///   - new slots extend the series.
/// </summary>
public static class IntradayBarMerge
{
    /// <summary>
    /// The read overlaps the last held bar by this much, so a bar still accruing volume has a
    /// fresh close.
    /// </summary>
    public static readonly TimeSpan Overlap = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How far a held series may lag before it counts as behind.
    /// </summary>
    public static readonly TimeSpan BehindLimit = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Splices a delta read into an existing series.
    ///
    /// Incoming bars earlier than <paramref name="since"/> are ignored. A held slot is replaced
    /// only when the incoming bar differs from it; slots not yet held are added. Held bars the
    /// read does not contain are kept. When nothing was added or changed, the existing series is
    /// returned as it is.
    /// </summary>
    public static BarMergeResult Merge(
        IReadOnlyList<OhlcBar> existing,
        IReadOnlyList<OhlcBar> incoming,
        DateTimeOffset? since)
    {
        // Keyed by minute slot, so held bars sharing a slot collapse to the last one listed; the
        // sorted map also returns the merged series in time order whatever order either input came
        // in.
        var map = new SortedDictionary<long, OhlcBar>();
        foreach (var b in existing) map[Key(b.Time)] = b;

        // The floor is itself snapped to its minute, so a bar in the same minute as since is kept:
        // since 09:31:40 gives cutoff 09:31:00.
        var cutoff = since is { } s ? Key(s) : long.MinValue;

        var added = 0;
        var updated = 0;
        foreach (var b in incoming)
        {
            var key = Key(b.Time);
            if (key < cutoff) continue;                 // before the read's floor

            if (!map.TryGetValue(key, out var prior))
            {
                map[key] = b;
                added++;
            }
            else if (!Same(prior, b))
            {
                map[key] = b;
                updated++;
            }
        }

        // Drop nothing: a held bar the read no longer carries stays in the series.

        if (added == 0 && updated == 0) return new BarMergeResult(existing, 0, 0);
        return new BarMergeResult(map.Values.ToList(), added, updated);
    }

    /// <summary>
    /// The read's floor: the held series's last bar less <see cref="Overlap"/>, or null when
    /// nothing is held.
    /// </summary>
    public static DateTimeOffset? Since(IReadOnlyList<OhlcBar> existing)
    {
        if (existing.Count == 0) return null;
        // No sort order is assumed, so the newest bar is found by scanning. With a newest bar at
        // 10:05 the floor is 10:02.
        var latest = existing[0].Time;
        foreach (var b in existing) if (b.Time > latest) latest = b.Time;
        return latest - Overlap;
    }

    /// <summary>Floors a timestamp to its whole minute, in UTC.</summary>
    public static DateTimeOffset MinuteOf(DateTimeOffset time) => new(Key(time), TimeSpan.Zero);

    /// <summary>
    /// A bar stamped in a slot <b>before</b> <paramref name="now"/>'s cannot still be forming; the
    /// slot under the clock is open until its boundary passes.
    /// </summary>
    public static bool IsComplete(OhlcBar bar, DateTimeOffset now) => Key(bar.Time) < Key(now);

    /// <summary>
    /// A delta-fill may only <b>extend</b> the held history: its bar must land no more than one
    /// slot after the last bar held. An empty hold has nothing to extend.
    /// </summary>
    public static bool Contiguous(IReadOnlyList<OhlcBar> existing, OhlcBar bar)
    {
        if (existing.Count == 0) return false;
        // Latest held bar; the series is not assumed to be sorted.
        var last = Key(existing[existing.Count - 1].Time);
        // Bars earlier than the newest also pass, so the check only rejects a gap after the newest
        // bar. With the newest at 10:05, a 10:06 bar passes and a 10:07 bar does not.
        foreach (var b in existing) last = Math.Max(last, Key(b.Time));
        return Key(bar.Time) <= last + TimeSpan.TicksPerMinute;
    }

    /// <summary>
    /// How far the held series lags <paramref name="now"/>. Its right edge is the slot after the
    /// newest held bar, or <paramref name="askedThrough"/> when that lies further right. With
    /// neither known the lag is <see cref="TimeSpan.MaxValue"/>; a series at or past the clock's
    /// slot lags by zero.
    /// </summary>
    public static TimeSpan Behind(DateTimeOffset? lastBar, DateTimeOffset? askedThrough, DateTimeOffset now)
    {
        long? right = null;
        // The newest bar covers its own minute, so the series reaches the next slot boundary.
        if (lastBar is { } last) right = Key(last) + TimeSpan.TicksPerMinute;
        // askedThrough is taken at its exact tick and not snapped to a minute.
        if (askedThrough is { } asked && (right is null || asked.UtcTicks > right))
            right = asked.UtcTicks;

        if (right is not { } edge) return TimeSpan.MaxValue;

        // With the newest bar at 10:05, the edge is 10:06. A clock of 10:09:30 floors to 10:09, so
        // the lag is 3 minutes, which is over BehindLimit.
        var gap = Key(now) - edge;
        return gap > 0 ? TimeSpan.FromTicks(gap) : TimeSpan.Zero;
    }

    /// <summary>Whether the held series lags by more than <see cref="BehindLimit"/>.</summary>
    public static bool IsBehind(DateTimeOffset? lastBar, DateTimeOffset? askedThrough, DateTimeOffset now) =>
        Behind(lastBar, askedThrough, now) > BehindLimit;

    /// <summary>
    /// Plans the fill. Names with no held bar are read for the whole day from
    /// <paramref name="sessionOpen"/>; names with a held bar share one delta read from the lowest
    /// floor among them (last bar less <see cref="Overlap"/>), never earlier than the open.
    /// </summary>
    public static IReadOnlyList<BarFillGroup> PlanFill(
        IReadOnlyDictionary<string, DateTimeOffset?> lastBars,
        DateTimeOffset sessionOpen)
    {
        var unread = new List<string>();
        var readWith = new List<string>();
        DateTimeOffset? since = null;

        // Case-insensitive ordering keeps group membership and order stable from call to call,
        // whatever order the dictionary yields.
        foreach (var row in lastBars.OrderBy(static p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A name with no held bar yet is unread.
            if (row.Value is not { } stamped)
            {
                unread.Add(row.Key);
                continue;
            }

            readWith.Add(row.Key);
            var delta = stamped - Overlap; // one floor per name; the group takes the minimum
            // When two floors tie, the first one by name is kept. The floor only moves earlier.
            if (since is { } lowest && delta >= lowest) continue;
            since = delta;
        }

        var groups = new List<BarFillGroup>();
        if (unread.Count > 0)
            groups.Add(new BarFillGroup(sessionOpen, unread, FullDay: true));
        if (readWith.Count > 0 && since is { } from)
            groups.Add(new BarFillGroup(from < sessionOpen ? sessionOpen : from, readWith, FullDay: false));
        return groups;
    }

    /// <summary>The fixed-slot key: the UTC tick floored to a whole minute.</summary>
    private static long Key(DateTimeOffset time) =>
        time.UtcTicks - (time.UtcTicks % TimeSpan.TicksPerMinute);

    /// <summary>
    /// Volume and Vwap count too, so a bar whose prices settled but whose volume is still accruing
    /// is replaced; Time is not compared because both bars already share a slot.
    /// </summary>
    private static bool Same(OhlcBar a, OhlcBar b) =>
        a.Open == b.Open && a.High == b.High && a.Low == b.Low &&
        a.Close == b.Close && a.Volume == b.Volume && a.Vwap == b.Vwap;
}

public readonly record struct ChartBars(
    IReadOnlyList<OhlcBar> Bars,
    DateOnly? Day,
    bool IsToday);
