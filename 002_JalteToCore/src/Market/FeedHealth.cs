using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JalteTo.Core.Display;

namespace JalteTo.Core.Market;

/// <summary>How a stall was concluded — the on-screen reason line differs per cause.</summary>
public enum FeedStallKind
{
    None,
    Paused,
    SamePrices,
    Unreachable,
    NoPoll,
}

/// <summary>Feed lifecycle.</summary>
public enum FeedHealthState
{
    /// <summary>Nothing has been concluded yet.</summary>
    Idle,

    /// <summary>Prices still arriving.</summary>
    Ok,

    /// <summary>Nothing fresh for <see cref="FeedHealth.StallAfter"/> inside the window.</summary>
    Stalled,
}

/// <summary>What a <see cref="FeedHealth.Record"/>/<see cref="FeedHealth.Evaluate"/>/<see cref="FeedHealth.Stop"/> call changed. <see cref="Ended"/> closes a stall when the window ends.</summary>
public enum FeedHealthChange
{
    None,
    Stalled,
    Recovered,
    Ended,
}

/// <summary>
/// Feed liveness against the clock — did the prices keep moving, and for how long?
/// A stall is concluded once no poll finished, polls kept failing, or prices stayed the same for
/// <see cref="StallAfter"/> inside the price-action window. Every concluded outage is kept in
/// <see cref="Outages"/> and, when <see cref="DataFolder"/> is set, appended to that day's CSV.
/// </summary>
public sealed class FeedHealth
{
    /// <summary>The shortest span that can count as a stall, whatever the poll interval.</summary>
    public static readonly System.TimeSpan MinStall = System.TimeSpan.FromMinutes(2);

    /// <summary>After the window becomes active no stall is concluded before this has passed, so a fresh process can poll the feed first.</summary>
    public static readonly System.TimeSpan StartGrace = System.TimeSpan.FromMinutes(2);
    /// <summary>
    /// Worked example: with the default 10 s poll, 6 × 10 s = 60 s is under MinStall, so StallAfter
    /// is 2 minutes. With a 30 s poll it is 3 minutes.
    /// </summary>
    public const int StallPolls = 6;

    /// <summary>Header of the per-day outage CSV.</summary>
    public const string CsvHeader = "time_et_start,time_et_end,minutes,feed,reason";

    /// <summary>
    /// Accepts hand-edited or older rows with or without seconds and with or without a leading
    /// zero.
    /// </summary>
    private static readonly string[] TimeFormats = ["HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm"];

    public System.TimeSpan PollInterval { get; set; } = System.TimeSpan.FromSeconds(10);

    /// <summary>The close of the price-action window as minutes after midnight. Outside the window the feed is not expected to move, and nothing is checked.</summary>
    public int StopMinutes { get; set; } = 960;

    /// <summary>How long the suspicion must hold before it becomes an outage: <see cref="StallPolls"/> poll intervals, but never less than <see cref="MinStall"/>.</summary>
    public System.TimeSpan StallAfter => StallPolls * PollInterval > MinStall ? StallPolls * PollInterval : MinStall;

    /// <summary>Tests only — lets them simulate a trading window on any clock. Null uses the live price-action window.</summary>
    public System.Func<System.DateTimeOffset, bool>? WindowCheck { get; set; }

    /// <summary>Day's folder for persisted outages; null keeps them in memory (tests, shadow runs).</summary>
    public string? DataFolder { get; set; }

    public FeedHealthState State { get; private set; } = FeedHealthState.Idle;
    public bool Stalled => State is FeedHealthState.Stalled;
    public FeedStallKind Kind { get; private set; }
    public string Feed { get; private set; } = "";

    /// <summary>The stall's line as first seen ("… not reachable since 9:42 AM ET"). Empty while all is well.</summary>
    public string Reason { get; private set; } = "";

    public System.DateTimeOffset? StalledSince { get; private set; }
    public System.DateTimeOffset? LastFreshAt { get; private set; }
    public System.DateTimeOffset? LastQuoteAt { get; private set; }

    /// <summary>Freshness clocks: heartbeats mark a poll starting, completed polls mark the feed answering.</summary>
    public System.DateTimeOffset? LastPollStarted { get; private set; }

    public System.DateTimeOffset? LastPollCompleted { get; private set; }

    /// <summary>First callback/poll after the current active window began; prevents yesterday's quiet clock from becoming today's stall.</summary>
    public System.DateTimeOffset? ActiveSince { get; private set; }

    /// <summary>Optional remark appended to the reason of the next outage that is closed; cleared on close.</summary>
    public string? Note { get; set; }

    /// <summary>Polls completed since the stall began.</summary>
    public int PollsSinceStall { get; private set; }

    /// <summary>Of those polls, how many returned nothing at all.</summary>
    public int FailedPollsSinceStall { get; private set; }

    public int LastAsked { get; private set; }
    public int LastGot { get; private set; }

    /// <summary>Every concluded outage, oldest first; the one in progress is <see cref="Stalled"/>.</summary>
    public IReadOnlyList<FeedOutage> Outages => _outages;

    /// <summary>The outage concluded by the most recent recovery in <see cref="Evaluate"/>, for the recorders to persist.</summary>
    public FeedOutage? LastRecovery { get; private set; }

    private readonly Dictionary<string, decimal> _prev = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FeedOutage> _outages = [];
    private System.DateTimeOffset? _failingSince;
    private System.DateTimeOffset? _lastEvaluate;

    /// <summary>Is this moment part of the feed's price-action window (America/New_York)? Timezone-aware on any host.</summary>
    public bool InWindow(System.DateTimeOffset now) =>
        WindowCheck?.Invoke(now) ??
        SessionSlicePlan.InPriceActionWindow(System.TimeZoneInfo.ConvertTime(now, MarketClock.Eastern), StopMinutes);

    /// <summary>Pre-poll heartbeat. Proves the recorder is alive; it does not prove market-data freshness.</summary>
    public void Heartbeat(System.DateTimeOffset now)
    {
        LastPollStarted = now;
        if (InWindow(now)) Activate(now);
    }

    /// <summary>Record one completed poll and evaluate liveness.
    /// Returns <see cref="FeedHealthChange"/> instead of printing.</summary>
    public FeedHealthChange Record(System.DateTimeOffset now, string feed, int asked, IReadOnlyDictionary<string, LiveQuote> got, bool failed)
    {
        // Outside the window the poll is ignored. Any open stall is closed as Ended and the clocks
        // are reset for the next window.
        if (!InWindow(now)) return Stop(now);
        Activate(now);

        feed = string.IsNullOrWhiteSpace(feed) ? "Feed" : feed.Trim();
        if (!string.Equals(feed, Feed, StringComparison.OrdinalIgnoreCase))
        {
            // A renamed feed starts from a clean baseline. Prices from the old feed are dropped so
            // they can't match or differ by chance, and the freshness clock restarts at now so the
            // switch itself can't look like a stall. This is skipped on the first naming, when
            // Feed is still empty.
            if (Feed.Length > 0) { _prev.Clear(); LastQuoteAt = null; LastFreshAt = now; _failingSince = null; }
            Feed = feed;
        }

        LastPollCompleted = now;
        LastAsked = asked;
        LastGot = got.Count;
        if (Stalled) PollsSinceStall++;

        if (failed || got.Count == 0)
        {
            // Keeps the first failure time across consecutive failed polls, so an Unreachable
            // stall dates from when the failures began, not from the latest one.
            _failingSince ??= now;
            if (Stalled) FailedPollsSinceStall++;
        }
        else
        {
            _failingSince = null;

            // A newer quote timestamp → freshness even if price is flat.
            DateTimeOffset? newestAt = null;
            foreach (var q in got.Values)
            {
                if (q.PriceAt is not { } at) continue;
                if (newestAt is null || at > newestAt.Value) newestAt = at;
            }

            // Counts as fresh when the first timestamped quote arrives, or when the newest quote
            // time is later than the last one seen. A flat price with a newer timestamp still
            // counts as movement.
            var moved = newestAt is { } newest && LastQuoteAt is not { } lastAt || newestAt > LastQuoteAt;
            if (!moved)
            {
                // Fallback: price motion vs previous snapshot.
                foreach (var q in got)
                    if (q.Value.Price > 0 && _prev.TryGetValue(q.Key, out var old) && old != q.Value.Price) { moved = true; break; }
            }

            // Only positive prices enter the snapshot. A zero or missing price never replaces a
            // real one, so it can't make the next poll look like a move.
            foreach (var q in got)
                if (q.Value.Price > 0) _prev[q.Key] = q.Value.Price;
            // Same rule as the movement test: the newest quote time only moves forward, never
            // back.
            if (newestAt is { } n && LastQuoteAt is not { } la || newestAt > LastQuoteAt)
                LastQuoteAt = newestAt;
            if (moved) LastFreshAt = now;
        }

        return Evaluate(now);
    }

    /// <summary>Evaluate liveness from current clocks (no new poll).
    /// Conclusion priority: no poll → unreachable → same prices; a long gap since the previous evaluation turns it into a pause.
    /// Does not print.</summary>
    public FeedHealthChange Evaluate(System.DateTimeOffset now)
    {
        if (!InWindow(now)) return Stop(now);
        var prevEvaluate = _lastEvaluate;
        _lastEvaluate = now;

        // Anchor all conclusions to the current active window, never to a field's initial zero/default.
        if (ActiveSince is not { } since) { Activate(now); return FeedHealthChange.None; }
        var stallAfter = StallAfter;

        // Evaluate is also called by the recorder's loop tick. It must conclude a stall even when the
        // poll (which does the HTTP) is wedged — the feed falling silent is exactly when a poll hangs.
        var kind = FeedStallKind.None;
        var stalledSince = now;
        var since2 = now;
        // Inside StartGrace the kind stays None. An already open stall therefore closes as
        // recovered during the grace period.
        if (now - since >= StartGrace)
        {
            // Before any poll completes, the window start stands in for it. The NoPoll clock
            // starts at activation and never at a default value.
            var polledAt = LastPollCompleted ?? since;
            var fresh = LastFreshAt ?? since; // grace after (restart/day zero)
            // NoPoll is checked first because it can be concluded from the loop tick alone, while
            // the HTTP poll is hung.
            if (now - polledAt >= stallAfter)
            {
                kind = FeedStallKind.NoPoll;
                stalledSince = polledAt;
            }
            else if (_failingSince is { } failing && now - Earlier(failing, fresh) >= stallAfter)
            {
                kind = FeedStallKind.Unreachable;
                stalledSince = failing;
            }
            else if (now - fresh >= stallAfter)
            {
                kind = FeedStallKind.SamePrices;
                stalledSince = fresh;
            }

            // A long gap since the previous evaluation means this process itself was not running.
            if (kind is not FeedStallKind.None && !Stalled && prevEvaluate is { } last && now - last >= stallAfter)
            {
                kind = FeedStallKind.Paused;
                // The pause is dated no later than the last evaluation before the gap, which is
                // when this process was last seen running.
                stalledSince = Earlier(stalledSince, last);
            }
            // The recorded outage start is the earlier of the cause time and the last fresh data.
            // The outage span covers all the quiet time, even when the reason line names a later
            // moment.
            since2 = Earlier(stalledSince, fresh);
        }

        if (kind is not FeedStallKind.None)
        {
            if (Stalled)
            {
                // Upgrade the line if the cause was refined, unless the stall was a pause.
                if (kind != Kind && Kind is not FeedStallKind.Paused)
                {
                    Kind = kind;
                    Reason = StallText(kind, stalledSince);
                }
                // While a stall stays open, each call returns None. Callers are told Stalled only
                // once per outage.
                return FeedHealthChange.None;
            }

            State = FeedHealthState.Stalled;
            Kind = kind;
            Reason = StallText(kind, stalledSince);
            StalledSince = since2;
            PollsSinceStall = 0;
            FailedPollsSinceStall = 0;
            return FeedHealthChange.Stalled;
        }

        if (!Stalled) return FeedHealthChange.None;

        // Close resets State to Ok and stores the outage. LastRecovery is set only on this path
        // and not by Stop.
        var outage = Close(now);
        LastRecovery = outage;
        return FeedHealthChange.Recovered;
    }

    /// <summary>End of active window or day stop.
    /// Closes any in-flight stall silently and resets liveness clocks for the next day.
    /// Returns <see cref="FeedHealthChange.Ended"/> when a stall was closed;
    /// <see cref="FeedHealthChange.None"/> when nothing was open. Does not print.</summary>
    public FeedHealthChange Stop(System.DateTimeOffset now)
    {
        var change = FeedHealthChange.None;
        if (Stalled)
        {
            Close(now);
            change = FeedHealthChange.Ended;
        }
        // Clearing ActiveSince makes the next in-window call re-anchor. The quiet time between
        // windows never counts as a stall.
        ActiveSince = null;
        LastFreshAt = null; LastQuoteAt = null;
        LastPollCompleted = null;
        _failingSince = null; _lastEvaluate = null;
        _prev.Clear();
        return change;
    }

    private void Activate(System.DateTimeOffset now)
    {
        // Runs only once per window. Later calls must not push the anchor forward or wipe clocks
        // gathered mid-window.
        if (ActiveSince is not null) return;
        ActiveSince = now;
        LastFreshAt = null;
        LastQuoteAt = null;
        LastPollCompleted = null;
        _failingSince = null;
        _prev.Clear();
    }

    private FeedOutage Close(System.DateTimeOffset now)
    {
        // The note is used once. It is attached to this outage only and cleared whether or not it
        // was used.
        var reason = string.IsNullOrWhiteSpace(Note) ? Reason : $"{Reason} ({Note.Trim()})";
        Note = null;
        var outage = new FeedOutage(StalledSince ?? now, now, Feed.Length > 0 ? Feed : "Feed", reason);
        _outages.Add(outage);
        State = FeedHealthState.Ok; Kind = FeedStallKind.None;
        StalledSince = null; Reason = "";
        // File errors are swallowed so a locked or read-only folder can't stop the liveness state
        // from being updated. The outage still stays in memory.
        if (!string.IsNullOrWhiteSpace(DataFolder))
            try { Append(DataFolder, outage); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return outage;
    }

    private static System.DateTimeOffset Earlier(System.DateTimeOffset a, System.DateTimeOffset b) => a <= b ? a : b;

    /// <summary>12-hour clock in Eastern Time with AM/PM ("9:42 AM ET").</summary>
    private static string Clock(System.DateTimeOffset t) =>
        System.TimeZoneInfo.ConvertTime(t, MarketClock.Eastern).ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET";

    /// <summary>The text <see cref="Reason"/> takes once a stall begins — the on-screen alert and the outage's log line.</summary>
    private string StallText(FeedStallKind kind, System.DateTimeOffset start)
    {
        var name = Feed.Length > 0 ? Feed : "The feed";
        return kind switch
        {
            FeedStallKind.SamePrices => $"{name} returned the same prices since {Clock(start)}",
            FeedStallKind.Unreachable => $"{name} not reachable since {Clock(start)}",
            FeedStallKind.NoPoll => $"No price poll has finished since {Clock(start)}",
            _ => $"JalteTo was paused (PC asleep or busy) since {Clock(start)}",
        };
    }

    public static string FilePath(string dataRoot, System.DateOnly day)
    {
        // Sortable day stamp, so the day's files group and order oldest-first.
        var stamp = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return Path.Combine(dataRoot, $"feed_health_{stamp}.csv");
    }

    /// <summary>Append one outage, writing the header on a new file. Times are America/New_York wall clock; the
    /// day is the NY day the outage started on. UTC instants render as NY moments, never as their raw UTC parts.</summary>
    public static void Append(string dataRoot, FeedOutage outage)
    {
        var start = System.TimeZoneInfo.ConvertTime(outage.Start, MarketClock.Eastern);
        var end = System.TimeZoneInfo.ConvertTime(outage.End, MarketClock.Eastern);
        // The file day is the Eastern date of the start. An outage running past midnight is stored
        // in the file for the day it began.
        var path = FilePath(dataRoot, System.DateOnly.FromDateTime(start.DateTime));
        var sb = new StringBuilder();
        // The header is written only when the file does not exist yet. An existing file without a
        // header just gets the row appended.
        if (!File.Exists(path)) sb.Append(CsvHeader).Append('\n');
        sb.Append(start.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(',')
            .Append(end.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(',')
            .Append(outage.Minutes.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(Field(outage.Feed)).Append(',').Append(Field(outage.Reason)).Append('\n');
        File.AppendAllText(path, sb.ToString());
    }

    /// <summary>The previously concluded gaps for a day, start-ordered; missing or unreadable file is empty.</summary>
    public static IReadOnlyList<FeedGap> LoadGaps(string? dataRoot, System.DateOnly day)
    {
        var gaps = new List<FeedGap>();
        if (string.IsNullOrWhiteSpace(dataRoot)) return gaps;
        string[] lines;
        try
        {
            var path = FilePath(dataRoot, day);
            if (!File.Exists(path)) return gaps;
            lines = File.ReadAllLines(path);
        }
        catch (IOException) { return gaps; }
        catch (UnauthorizedAccessException) { return gaps; }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("time_et_start", StringComparison.OrdinalIgnoreCase)) continue;
            var f = Split(line);
            // Rows with fewer than four fields or unreadable times are skipped, not fatal. The
            // reason column is optional.
            if (f.Count < 4 || !TryTime(f[0], out var a) || !TryTime(f[1], out var b)) continue;
            // The stored minutes are preferred. If they can't be parsed, the value is rebuilt from
            // the two times, e.g. 9:42–9:50 gives 8. Negative values are clamped to 0.
            var mins = int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
                ? m : (int)System.Math.Round((b - a).TotalMinutes);
            gaps.Add(new FeedGap(day, a, b, System.Math.Max(0, mins), f[3], f.Count > 4 ? f[4] : ""));
        }
        return gaps.OrderBy(g => g.Start).ToList();
    }

    /// <summary>"Feed gap: …" — or the plural — listing that day's gaps with a reliability warning; null with nothing to report.</summary>
    public static string? GapsLine(IReadOnlyList<FeedGap> gaps) =>
        gaps.Count is 0
            ? null
            : $"{(gaps.Count is 1 ? "Feed gap: " : "Feed gaps: ")}{string.Join(", ", gaps.Select(g => g.Label))}"
              + (gaps.Count is 1 ? " — fires in this window may be unreliable" : " — fires in these windows may be unreliable");

    /// <summary>"6:34–8:13 AM" when both endpoints share a half of the day, else "11:35 AM–1:04 PM".</summary>
    public static string SpanLabel(System.TimeOnly start, System.TimeOnly end)
    {
        // Both ends in the morning or both in the afternoon: AM/PM is shown once, at the end.
        var sameHalf = start.Hour < 12 == end.Hour < 12;
        return start.ToString(sameHalf ? "h:mm" : "h:mm tt", CultureInfo.InvariantCulture) +
               "–" + end.ToString("h:mm tt", CultureInfo.InvariantCulture);
    }

    private static char[] CsvSpecial => [',', '"'];
    private static string Field(string s)
    {
        // Line breaks inside a field become spaces, so each outage stays one CSV line that Split
        // can read back.
        s = s.Replace('\r', ' ').Replace('\n', ' ');
        return s.IndexOfAny(CsvSpecial) < 0 ? s : $"\"{s.Replace("\"", "\"\"", System.StringComparison.Ordinal)}\"";
    }

    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field is a literal quote. This mirrors the
                // escaping in Field.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last field has no trailing comma, so it is added after the loop. An empty line gives
        // one empty field.
        fields.Add(sb.ToString());
        return fields;
    }

    private static bool TryTime(string s, out System.TimeOnly t) =>
        System.TimeOnly.TryParseExact(s.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
}
