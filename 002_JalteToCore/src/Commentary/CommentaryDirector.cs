using System.Globalization;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Turns the Desk's scan-log messages into spoken/on-screen lines, paced so the room
/// sounds like a show instead of a terminal: a line waits for a quiet moment, a burst
/// of setups becomes one combined line, and anything that goes stale quietly drops.
/// </summary>
public sealed class CommentaryDirector
{
    private readonly List<CommentEvent> _queue = [];
    private readonly List<CommentEvent> _missed = [];                        // big moments, for catch-ups
    private readonly List<CommentEvent> _board = [];                         // board results, for the board summary
    private readonly List<(CommentEvent Ev, List<(Speaker S, string T)> Turns, DateTimeOffset Expires)> _banter = [];
    private readonly CommentTemplates _templates;
    private readonly Random _rng;
    private readonly Dictionary<string, DateTimeOffset> _lastByTicker = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<DateTimeOffset> _sent = new();                    // for the per-hour cap
    private readonly Dictionary<(string Arc, CommentKind Kind), (string Max, string Riley, DateTimeOffset Expires)> _prepared = [];
    private DateTimeOffset _lastRiley = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCatchUp = DateTimeOffset.MinValue;
    private DateTimeOffset _lastBoard = DateTimeOffset.MinValue;
    private DateTimeOffset _lastBanter = DateTimeOffset.MinValue;
    private DateTimeOffset _lastTally = DateTimeOffset.MinValue;
    private int _boardHits;
    private int _boardMisses;

    /// <summary>When the next line can play.</summary>
    public DateTimeOffset AirFreeAt { get; private set; } = DateTimeOffset.MinValue;

    /// <summary>Queue cap; past it the least important waiting line drops.</summary>
    public const int MaxQueue = 50;
    public const string GroupedName = "grouped";
    public const string RoundupName = "roundup";
    public const string ResultsRollup = "results";

    private int _catchUpLead;
    private CommentLine? _announcement;
    private List<CommentLine>? _summary;
    private bool _daySummarySaid;
    public List<CommentEvent> Skipped { get; } = [];

    public CommentaryDirector(int seed = 0)
    {
        _templates = new CommentTemplates(seed);
        // A seed of zero means unseeded randomness. Any other seed makes both the picks here and
        // the templates repeatable.
        _rng = seed == 0 ? new Random() : new Random(seed);
    }

    /// <summary>
    /// Seconds a queued line stays fresh, by tier.
    /// </summary>
    private static double ShelfSeconds(int tier) => tier switch
    {
        1 => 600,
        2 => 120,
        3 => 45,
        4 => 25,
        _ => 300
    };

    private readonly HashSet<object> _scripted = new(ReferenceEqualityComparer.Instance);
    private DateTimeOffset _lastExchangeQueued = DateTimeOffset.MinValue;

    /// <summary>Base odds that a spoken line is followed by a short exchange; a
    /// three-minute cooldown applies either way.</summary>
    public double ExchangeChance { get; set; } = 0.35;

    /// <summary>The session phase, or Midday when time-of-day style is off.</summary>
    public DayPhase PhaseAt(DateTimeOffset now, CommentarySettings s)
        => s.TimeOfDayStyle ? DayPhases.At(ToEastern(now)) : DayPhase.Midday;

    /// <summary>Speak the next line if the air is quiet and something's worth saying.</summary>
    public List<CommentLine>? Next(DateTimeOffset now, CommentarySettings s)
    {
        var pace = PaceFor(ChattinessFor(s));
        var phase = PhaseAt(now, s);
        _templates.Phase = phase;

        // How long a queued line stays fresh. LateLineSeconds can only shorten the shelf, and only
        // for tiers 1–3. For example, a tier-2 line with LateLineSeconds 60 lasts 60 s instead of
        // 120; a value of zero or less leaves every shelf as it is.
        double FreshnessFor(CommentEvent e) => s.LateLineSeconds <= 0 || Tier(e.Kind) > 3
            ? ShelfSeconds(Tier(e.Kind))
            : Math.Min(ShelfSeconds(Tier(e.Kind)), s.LateLineSeconds);

        // Scripted offers that passed the window unclaimed retire quietly.
        foreach (var key in _prepared.Where(p => p.Value.Expires < now).Select(p => p.Key).ToList())
            _prepared.Remove(key);
        _banter.RemoveAll(b => b.Expires < now);
        // Exchange lists are tracked by reference. Once a list is no longer held by any banter
        // entry, it is forgotten here.
        _scripted.RemoveWhere(t => !_banter.Any(b => ReferenceEquals(b.Turns, t)));
        // The catch-up window is clamped to 1–60 minutes.
        _missed.RemoveAll(m => (now - m.At).TotalMinutes > Math.Clamp(s.CatchUpMinutes, 1, 60));
        _board.RemoveAll(b => (now - b.At).TotalMinutes > 20);
        Skipped.RemoveAll(m => (now - m.At).TotalMinutes > 90);
        foreach (var ev in _queue.Where(e => (now - e.At).TotalSeconds > FreshnessFor(e)).ToList())
        {
            _queue.Remove(ev);
            Dropped++;
            // Only tiers 1 and 2 are recorded as skipped. Catch-up eligibility is decided
            // separately, by kind and settings.
            if (Tier(ev.Kind) <= 2) Skipped.Add(ev);
            if (s.CatchUps && CatchUpWorthy(ev.Kind) && CatchUpIncludes(ev.Kind, s)) _missed.Add(ev);
        }

        // Expiry and dropping above run even while the air is busy, so stale lines leave on time.
        if (now < AirFreeAt) return null;               // not quiet yet: the air is just busy

        // Seconds the air has been free. Every eligibility check below is measured against this.
        var quiet = (now - AirFreeAt).TotalSeconds;
        while (_sent.Count > 0 && (now - _sent.Peek()).TotalHours >= 1) _sent.Dequeue();
        // A cap of zero or less puts every call over the cap, so only tiers 1 and 2 can speak.
        var overCap = _sent.Count >= s.LinesPerHourCap;
        var budget = AirTime.Budget(s.Budget);

        // Roundup-only moves leave the stream for the minute aggregator.
        foreach (var ev in _queue.ToList())
            if (s.AirFor(ev.Kind) == AirMode.RoundupOnly) { _queue.Remove(ev); _roundup.Add(ev); }
            else if (s.AirFor(ev.Kind) == AirMode.Never) { _queue.Remove(ev); Silenced++; }
        // While roundups are active, minor moves wait for the roundup too.
        if (RoundupActive(now, s, phase))
            foreach (var ev in _queue.Where(x => RoundupWorthy(x.Kind)).ToList()) { _queue.Remove(ev); _roundup.Add(ev); }

        // Roundup items older than three minutes drop.
        _roundup.RemoveAll(x => (now - x.At).TotalMinutes > 3);
        // Eligibility: results need only a beat of quiet; over the hourly cap
        // only tiers 1 and 2 may speak.
        var queue = _queue.Where(e =>
            {
                var tier = Tier(e.Kind);
                if (tier == 1) return quiet >= 1.0;               // results never yell over the active voice
                if (overCap && tier > 2) return false;            // tier ≥3 waits out a busy hour
                // Seconds of quiet needed before a line of this tier speaks.
                double need = tier switch
                {
                    2 => 2.0,
                    3 => pace.Silence / 2,
                    4 => pace.ColorQuiet,
                    _ => pace.CatchQuiet
                };
                // The budget gap only ever raises the wait, and only for tiers 3 and up.
                if (budget is { } b && tier >= 3) need = Math.Max(need, b.gap);
                // A WhenQuiet kind waits at least as long as colour lines, whatever its tier.
                if (s.AirFor(e.Kind) == AirMode.WhenQuiet) need = Math.Max(need, Math.Max(pace.ColorQuiet, budget?.gap ?? 0));
                if (quiet < need) return false;
                // Tiers 3 and up also respect a per-ticker gap, 30 s unless the ticker's settings
                // give one. Tiers 1 and 2 ignore it.
                if (tier > 2 && _lastByTicker.TryGetValue(e.Ticker, out var said))
                    return (now - said).TotalSeconds >= (s.For(e.Ticker)?.GapSeconds ?? 30);
                return true;
            }).OrderBy(e => Tier(e.Kind)).ThenBy(e => e.At).ToList();

        // Roundup drain: the long quiet is when one line carries the window.
        if (_roundup.Count > 0 &&
            !queue.Any(e => Tier(e.Kind) <= 2) &&
            quiet >= Math.Max(2.0, Math.Min(budget?.gap ?? 2.0, 20)) && (_roundup.Count >= 3 || (now - _roundup.Min(x => x.At)).TotalSeconds >= 60))
        {
            // Sorted oldest first, so the rollup takes the first event's ticker, time and other
            // fields, with Kind, Name and Merged replaced.
            var group = _roundup.OrderBy(x => x.At).ToList(); _roundup.Clear();
            var rollup = group[0] with { Kind = CommentKind.Rollup, Name = RoundupName, Merged = group };
            // Every ticker in the roundup gets its per-ticker gap restarted, not just the lead
            // one.
            foreach (var g in group) _lastByTicker[g.Ticker] = now;
            _memory.Said(rollup);
            RoundupsSaid++;
            return Out([RoundupLine(rollup, s, now)], now);
        }

        // Otherwise the best eligible line speaks.
        if (queue.Count > 0)
        {
            var pick = queue[0];
            _queue.Remove(pick);

            // The Results rollup: a bunch of same-beat hit/miss results
            // read out as a scoreboard, not N separate acts.
            if (Tier(pick.Kind) == 1 && s.CombineResults)
            {
                // Results on other tickers fold in: two or more of them, or one
                // while the queue is busy or at the open.
                var more = _queue.Where(e => Tier(e.Kind) == 1 && !string.Equals(e.Ticker, pick.Ticker, StringComparison.OrdinalIgnoreCase)).ToList();
                // Results fold in with two or more other tickers, or with one if at least four
                // other lines are waiting or the phase is Open. Results on the pick's own ticker
                // never fold in.
                if (more.Count >= 2 || (more.Count == 1 && (_queue.Count >= 4 || phase == DayPhase.Open)))
                {
                    foreach (var x in more) _queue.Remove(x);
                    // The picked event stays first in Merged, so it leads the rollup.
                    pick = pick with { Kind = CommentKind.Rollup, Name = ResultsRollup, Merged = [pick, .. more] };
                }
            }
            // Two or more tier-2 moves on other tickers fold into one rollup;
            // minor moves on the same ticker fold into one busy line.
            else if (Tier(pick.Kind) == 2)
            {
                var more = _queue.Where(e => Tier(e.Kind) == 2 && !string.Equals(e.Ticker, pick.Ticker, StringComparison.OrdinalIgnoreCase)).ToList();
                if (more.Count >= 2)
                {
                    foreach (var x in more) _queue.Remove(x);
                    // No Name is set here. LinesFor tells the two rollups apart by Name ==
                    // ResultsRollup.
                    pick = pick with { Kind = CommentKind.Rollup, Merged = [pick, .. more] };
                }
            }
            else if (CommentRules.Minor(pick.Kind))
            {
                var more = _queue.Where(e => CommentRules.Minor(e.Kind) && string.Equals(e.Ticker, pick.Ticker, StringComparison.OrdinalIgnoreCase)).ToList();
                if (more.Count > 0)
                {
                    foreach (var x in more) _queue.Remove(x);
                    // Busy merges are per ticker: only minor lines on the pick's own ticker join
                    // it.
                    pick = pick with { Kind = CommentKind.Busy, Merged = [pick, .. more] };
                }
            }

            var lines = LinesFor(pick, s);
            // Riley stays out if he spoke recently, except on results and explainers.
            if (!(Tier(pick.Kind) <= 1 || pick.Kind is CommentKind.Explainer or CommentKind.CycleNote) &&
                (now - _lastRiley).TotalSeconds < pace.RileyGap)
                lines = [.. lines.Where(l => l.Speaker == Speaker.Max)];
            else if (s.FollowUps && lines.Count > 0 &&
                     (phase != DayPhase.Open || Tier(pick.Kind) == 1)) // at the open, follow-ups only on results
            {
                // A follow-up is only tried when Riley was not cut just above.
                var line = Named(pick, s);
                if (_memory.FollowUp(line, now, _rng) is { } extra)
                {
                    var hide = s.NoNumbers;
                    var follow = new CommentLine(Speaker.Riley,
                        CommentTemplates.Prefix(line, s) + Sentences(CommentTemplates.Fill(extra, line, false, hide), 2),
                        Pronounce.Spoken(Sentences(CommentTemplates.Fill(extra, line, true, hide), 2), s.Pronunciations), line);
                    // The follow-up replaces the first Riley line. If the templates gave none, it
                    // is added after Max's lines.
                    var at = lines.FindIndex(l => l.Speaker == Speaker.Riley);
                    if (at >= 0) lines[at] = follow; else lines.Add(follow);
                    FollowUpsSaid++;
                }
            }

            _lastByTicker[pick.Ticker] = now;
            _memory.Said(pick);
            // Exchanges are only considered after a single line speaks, not after roundups,
            // catch-ups or board lines.
            MaybeQueueExchange(pick, now, s, phase);
            return Out(lines, now);
        }

        // A queued summary speaks after a full silence.
        if (_summary is { } wrap && quiet >= pace.Silence)
        {
            _summary = null;
            return Out(wrap, now);
        }

        if (_announcement is { } note && quiet >= pace.ColorQuiet)
        {
            _announcement = null;
            return Out([note], now);
        }

        // The close: once, in the late quiet, the day so far.
        if (phase == DayPhase.Close && !_daySummarySaid && quiet >= pace.ColorQuiet &&
            ToEastern(now).Hour >= 15 &&
            _memory.DaySoFar() is { } day)
        {
            _daySummarySaid = true;
            var dayEv = new CommentEvent { Kind = CommentKind.Recap, Ticker = "", At = now, Detail = "day so far" };
            return Out([new CommentLine(Speaker.Riley, CommentTemplates.Fill(day, dayEv, false, s.NoNumbers),
                Pronounce.Spoken(CommentTemplates.Fill(day, dayEv, true, s.NoNumbers), s.Pronunciations), dayEv)], now);
        }

        // Quiet air: a color exchange, then the catch-up, then the board tally.
        if (quiet >= pace.ColorQuiet && (now - _lastBanter).TotalSeconds >= pace.BanterEvery && _banter.Count > 0)
        {
            // Banter airs first in, first out, one entry per quiet beat.
            var (ev, turns, _) = _banter[0]; _banter.RemoveAt(0);
            _lastBanter = now;
            var e = Named(ev with { Kind = CommentKind.Banter }, s);
            var hide = s.NoNumbers;
            var lines = turns.Select(t => new CommentLine(t.S,
                CommentTemplates.Prefix(e, s) + Sentences(CommentTemplates.Fill(t.T, e, false, hide), 2),
                Pronounce.Spoken(Sentences(CommentTemplates.Fill(t.T, e, true, hide), 2), s.Pronunciations), e)).ToList();
            return Out(lines, now);
        }
        // Catch-ups are at least 30 s apart, however low CatchUpEverySeconds is set.
        if (quiet >= pace.CatchQuiet && (now - _lastCatchUp).TotalSeconds >= Math.Max(30, s.CatchUpEverySeconds) && _missed.Count > 0)
        {
            if (s.CatchUpStyle == CatchUpStyle.Grouped)
            {
                var all = new List<CommentEvent>(_missed); _missed.Clear();
                _lastCatchUp = now;
                return Out([GroupedCatchUp(all, now, s)], now);
            }
            // The lowest tier number wins, then the newest event within that tier.
            var catchUp = _missed.OrderBy(x => Tier(x.Kind)).ThenByDescending(x => x.At).First();
            // The chosen event and the catch-up timer are consumed before the line is built. A
            // kind with no catch-up text therefore uses up the slot and falls through to the
            // board.
            _missed.Remove(catchUp);
            _lastCatchUp = now;
            var line = CatchUpLine(catchUp, now, s);
            if (line != null) return Out([line], now);
        }
        if (quiet >= pace.CatchQuiet && (now - _lastBoard).TotalSeconds >= pace.BoardEvery && _board.Count > 0)
        {
            _lastBoard = now;
            // The board line covers every result since the last board line, oldest first, and then
            // the bucket empties.
            var all = _board.OrderBy(b => b.At).ToList();
            _board.Clear();
            // The board line leads; the session tally follows when it's due.
            var lines = new List<CommentLine>();
            lines.Add(BoardLine(all, s));
            // At most one session tally per 30 minutes, once at least four results are in.
            if (now - _lastTally >= TimeSpan.FromMinutes(30) && _boardHits + _boardMisses >= 4)
            {
                _lastTally = now;
                var tally = new CommentEvent { Kind = CommentKind.BoardNote, Ticker = all[0].Ticker, At = now };
                // For example, 3 hits and 1 miss reads "That's 3 hits around the board this
                // session, 1 miss." With no misses, the clause is left out.
                var line3 = $"That's {_boardHits}{(_boardHits == 1 ? " hit" : " hits")} around the board this session{(_boardMisses > 0 ? $", {_boardMisses}{(_boardMisses == 1 ? " miss." : " misses.")}" : ".")}";
                lines.Add(new CommentLine(Speaker.Riley, $"Board · {line3}", Pronounce.Spoken(line3, s.Pronunciations), tally));
            }
            return Out(lines, now);
        }

        // A recap waiting in the queue speaks once the air is quiet enough.
        if (_queue.FirstOrDefault(e => e.Kind == CommentKind.Recap && quiet >= pace.CatchQuiet) is { } recapDue)
        {
            _queue.Remove(recapDue);
            return Out(LinesFor(recapDue, s), now);
        }

        return null;
    }

    /// <summary>Marks the air busy for about as long as the lines take to say.</summary>
    private List<CommentLine>? Out(List<CommentLine> lines, DateTimeOffset now)
    {
        // An empty list claims no airtime and does not count toward the hourly cap.
        if (lines.Count == 0) return null;
        // Airtime is estimated at 14 spoken characters per second plus 0.6 s per line. For
        // example, one 140-character line holds the air for 10.6 s, and two 70-character lines
        // hold it for 11.2 s.
        AirFreeAt = now.AddSeconds(lines.Sum(l => l.Spoken.Length / 14.0 + 0.6));
        if (lines.Any(l => l.Speaker == Speaker.Riley)) _lastRiley = now;
        // Each call counts once toward the hourly cap, however many lines it returns.
        _sent.Enqueue(now);
        return lines;
    }

    // ---- lines dropped because their kind is set to never air ----
    public int Silenced { get; private set; }

    /// <summary>One catch-up line for everything missed, grouped by what happened;
    /// at most four groups.</summary>
    private CommentLine GroupedCatchUp(List<CommentEvent> items, DateTimeOffset now, CommentarySettings s)
    {
        string[] leads = ["While we were busy: ", "Catching up: ", "In case you missed it: "];
        var groups = new (Func<CommentEvent, bool> W, Func<string, int, string> F)[]
        {
            (e => e.Kind is CommentKind.SetupHit or CommentKind.CubeHit, (w, n) => w + (n == 1 ? " hit its target" : " hit their targets")),
            (e => e.Kind is CommentKind.SetupMiss or CommentKind.CubeMiss, (w, _) => w + " missed"),
            (e => e.Kind is CommentKind.SetupPin, (w, n) => (n == 1 ? "a setup fired on " : "setups fired on ") + w),
            (e => e.Kind is CommentKind.CubeComplete, (w, n) => (n == 1 ? "a cube completed on " : "cubes completed on ") + w),
            (e => e.Kind is CommentKind.SetupExp, (w, _) => w + " ran out of time"),
            (e => e.Kind is CommentKind.Trap or CommentKind.StopRun, (w, _) => "failed moves on " + w),
            (e => e.Kind is CommentKind.News, (w, _) => "headlines on " + w),
            (e => e.Kind is CommentKind.DayHigh, (w, _) => "new highs on " + w),
            (e => e.Kind is CommentKind.DayLow, (w, _) => "new lows on " + w),
            (e => e.Kind is CommentKind.VwapUp, (w, _) => w + " back above VWAP"),
            (e => e.Kind is CommentKind.VwapDown, (w, _) => w + " under VWAP"),
            (e => e.Kind is CommentKind.BigMove, (w, _) => "fast moves on " + w),
            (e => e.Kind is CommentKind.ChipOn, (w, _) => "signals on " + w)
        };
        // Names per group are capped; the rest are counted as "more".
        var max = Math.Clamp(s.CatchUpListMax, 1, 8);
        string Body(bool spoken)
        {
            var shown = new List<string>();
            foreach (var (which, phrase) in groups)
            {
                var names = items.Where(which).OrderBy(e => e.At).Select(e => Named(e, s))
                    .Select(e => (spoken ? e.SaidAs : e.ShownAs) ?? e.Ticker).Distinct().ToList();
                if (names.Count == 0) continue;
                // For example, with max 2 and names A, B, C, D this gives "A, B and 2 more".
                var who = names.Count > max
                    ? string.Join(", ", names.Take(max)) + " and " + (names.Count - max) + " more"
                    : Join(names);
                shown.Add(phrase(who, names.Count));
                // At most four groups, in the order they are listed above. Later groups are
                // dropped even if they have items.
                if (shown.Count == 4) break;
            }
            // The opening rotates through the three leads, one step for each grouped catch-up
            // built.
            return leads[_catchUpLead % leads.Length] + (shown.Count == 0 ? "a few moves on the board" : string.Join("; ", shown)) + ".";
        }
        var ev = new CommentEvent { Kind = CommentKind.CatchUp, Ticker = "", At = now, Name = GroupedName, Merged = items };
        var spoken = Body(true);
        var display = Body(false);
        _catchUpLead++;
        return new CommentLine(Speaker.Max, display, Pronounce.Spoken(spoken, s.Pronunciations), ev);
    }

    private static bool CatchUpWorthy(CommentKind k) => k switch
    {
        CommentKind.SetupHit or CommentKind.SetupMiss or CommentKind.SetupExp or CommentKind.SetupPin or
        CommentKind.CubeComplete or CommentKind.CubeHit or CommentKind.CubeMiss or
        CommentKind.VwapUp or CommentKind.VwapDown or CommentKind.DayHigh or CommentKind.DayLow or
        CommentKind.BigMove or CommentKind.ChipOn or
        CommentKind.Trap or CommentKind.StopRun or CommentKind.News => true,
        _ => false
    };

    /// <summary>Whether a dropped line may come back in a catch-up: never-aired kinds don't,
    /// moves only when catch-up moves are on, signals only when catch-up signals are on.</summary>
    private static bool CatchUpIncludes(CommentKind k, CommentarySettings s)
        => s.AirFor(k) != AirMode.Never &&
           (!(k is >= CommentKind.Watching and <= CommentKind.Invalidated or CommentKind.VwapUp or CommentKind.VwapDown
                 or CommentKind.DayHigh or CommentKind.DayLow or CommentKind.BigMove) || s.CatchUpMoves) &&
           (k != CommentKind.ChipOn || s.CatchUpSignals);

    // ---- prepared speech ----

    /// <summary>Record a scripted Max + Riley pair, ready for the queue when the state
    /// lands. Nothing said yet; short-lived (the caller picks the window).</summary>
    public void Prepare(string arcId, CommentKind kind, string max, string riley, DateTimeOffset expires)
        => _prepared[(arcId, kind)] = (max, riley, expires);

    /// <summary>Whether a live scripted line exists for this arc and state.</summary>
    public bool HasPrepared(string arcId, CommentKind kind)
        => _prepared.ContainsKey((arcId, kind));

    /// <summary>A one-off line that speaks in the next quiet beat.</summary>
    public bool HasAnnouncement => _announcement != null;
    public void AddAnnouncement(CommentLine line) => _announcement = line;

    public void AddSummary(List<CommentLine> lines) => _summary = lines.Count > 0 ? lines : null;

    /// <summary>A scripted color exchange; it airs in the first quiet beat and retires
    /// with its event's window either way.</summary>
    public void AddBanter(CommentEvent e, List<(Speaker Speaker, string Text)> turns, DateTimeOffset expires)
    {
        if (turns.Count == 0) return;
        // Only exchanges queued from a spoken line (those in _scripted) are replaced for the same
        // ticker. Other banter for that ticker stays.
        _banter.RemoveAll(b => _scripted.Contains(b.Turns) && string.Equals(b.Ev.Ticker, e.Ticker, StringComparison.OrdinalIgnoreCase));
        // The incoming list is copied, up to four turns. The copy is never in _scripted, so a
        // later AddBanter for the same ticker never removes it.
        _banter.Add((e, [.. turns.Take(4)], expires)); // at most four turns
    }
    public int ExchangesQueued { get; private set; }

    private void MaybeQueueExchange(CommentEvent pick, DateTimeOffset now, CommentarySettings s, DayPhase phase)
    {
        // No exchange is queued while any banter is already waiting, or after a merged Busy or
        // Rollup line.
        if (!s.Exchanges || pick.Kind is CommentKind.Busy or CommentKind.Rollup || _banter.Count > 0) return;
        // The Open-phase block only holds when time-of-day style is on. The three-minute cooldown
        // applies in every phase.
        if ((phase == DayPhase.Open && s.TimeOfDayStyle) || (now - _lastExchangeQueued).TotalMinutes < 3) return; // never at the open
        // For example, a beginner audience at midday gives 0.35 × 1.4 × 1.3 ≈ 0.64. A pro audience
        // at other times gives 0.14.
        var chance = ExchangeChance * s.Audience switch
        {
            AudienceLevel.Beginner => 1.4,
            AudienceLevel.Pro => 0.4,
            _ => 1.0
        } * (phase == DayPhase.Midday ? 1.3 : 1.0); // the midday lull leaves more room for banter
        // Odds above 1 are capped, so a chance of 1 or more always passes.
        if (_rng.NextDouble() > Math.Min(1, chance)) return;
        var script = PresenterExchanges.For(pick, s.Audience, _rng);
        if (script == null) return;
        _lastExchangeQueued = now;
        ExchangesQueued++;
        // Exchanges queued here keep at most three turns and expire three minutes after the line
        // that prompted them.
        var turns = script.Take(3).ToList();
        _scripted.Add(turns);
        _banter.Add((pick, turns, now.AddMinutes(3)));
    }

    /// <summary>Queue an event; board results go to the board tally instead.</summary>
    public void Add(CommentEvent e)
    {
        // Results go to the board; everything else speaks (or catches up later).
        if (e.Kind is CommentKind.BoardHit or CommentKind.BoardMiss)
        {
            _board.Add(e);
            // These session totals only return to zero in Clear.
            if (e.Kind == CommentKind.BoardHit) _boardHits++; else _boardMisses++;   // the day's tally, kept even as notes age out
            return;
        }
        if (RoundupWorthy(e.Kind))
        {
            _minorTimes.Enqueue(e.At);
            // Minor-move times from the last two minutes feed the burst check.
            while (_minorTimes.Count > 0 && (e.At - _minorTimes.Peek()).TotalMinutes > 2) _minorTimes.Dequeue();
        }
        _queue.Add(e);
        if (_queue.Count <= MaxQueue) return;
        // On overflow, the line with the highest tier number goes first, and the oldest one within
        // that tier. AlwaysSend kinds are never chosen, so a queue made only of them can grow past
        // MaxQueue.
        var stale = _queue.Where(x => !CommentRules.AlwaysSend(x.Kind))
            .OrderByDescending(x => Tier(x.Kind)).ThenBy(x => x.At).FirstOrDefault();
        if (stale != null) { _queue.Remove(stale); Dropped++; }
    }

    /// <summary>Converts to US Eastern time for the session phase.</summary>
    public Func<DateTimeOffset, DateTimeOffset> ToEastern { get; set; } = DayPhases.Eastern;

    // ---- naming ----
    private readonly Dictionary<string, DateTimeOffset> _named = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Overrides the settings' chattiness when set.</summary>
    public Chattiness? ChattinessOverride { get; set; }
    public Chattiness ChattinessFor(CommentarySettings s) => ChattinessOverride ?? s.Chattiness;

    /// <summary>The speakable form of a ticker: short all-letter tickers get spelled
    /// out ("C R E"), uppercased, so TTS doesn't read them as a word.</summary>
    public static string SpellTicker(string ticker)
        => ticker.Length is > 1 and <= 5 && ticker.All(char.IsLetter)
            ? string.Join(" ", ticker.ToUpperInvariant().ToCharArray())
            : ticker;

    public CommentEvent Named(CommentEvent e, CommentarySettings s)
    {
        // A name from the settings, trimmed, wins over a guessed one. Blank names count as no
        // name.
        var plain = s.For(e.Ticker)?.Name is { Length: > 0 } named ? named.Trim()
            : CommentaryNames.Guess(e.Ticker) is { Length: > 0 } guessed ? guessed : null;
        var full = SpellTicker(e.Ticker);
        // The name on big moments and when it hasn't been said for three minutes; the ticker otherwise.
        var said = plain != null && s.SpokenNames switch
        {
            NameMode.Name => true,
            NameMode.Ticker => false,
            _ => Big(e.Kind) || !_named.TryGetValue(e.Ticker, out var at) || (e.At - at).TotalMinutes >= 3
        };
        var spoken = said ? plain : full;
        // Only spoken names restart the three-minute clock. Shown names never do.
        if (said) _named[e.Ticker] = e.At;
        var shown = s.ShownNames switch
        {
            ScreenName.Name => plain ?? e.Ticker,
            ScreenName.Both => plain != null ? $"{plain} ({e.Ticker})" : e.Ticker,
            _ => e.Ticker
        };
        return e with { SaidAs = spoken, ShownAs = shown };
    }

    // ---- the minute roundup ----
    private readonly List<CommentEvent> _roundup = [];
    private readonly Queue<DateTimeOffset> _minorTimes = new();
    public int RoundupsSaid { get; private set; }
    public int RoundupWaiting => _roundup.Count;

    /// <summary>Whether a result is waiting in the queue.</summary>
    public bool ResultsWaiting => _queue.Any(e => Tier(e.Kind) == 1);
    public static bool RoundupWorthy(CommentKind k)
        => CommentRules.Minor(k) || k is CommentKind.NewsReaction or CommentKind.Premarket;

    public bool RoundupActive(DateTimeOffset now, CommentarySettings s, DayPhase phase)
        => s.Roundups switch
        {
            RoundupMode.Off => false,
            RoundupMode.Roundups => true, // always on
            _ => phase == DayPhase.Open || _minorTimes.Count(t => (now - t).TotalSeconds <= 60) > 3
        };

    private static string RoundupPhrase(CommentEvent m) => m.Kind switch
    {
        CommentKind.VwapUp => "back above VWAP",
        CommentKind.VwapDown => "under VWAP",
        CommentKind.DayHigh => "to a new high",
        CommentKind.DayLow => "to a new low",
        CommentKind.BigMove => m.MovePct is < 0 ? "a fast move down" : "a fast move up",
        CommentKind.ChipOn => "flashing " + m.Name,
        CommentKind.CubeStart => "starting " + m.Name,
        CommentKind.CubeLevel => m.Name + (string.IsNullOrWhiteSpace(m.Detail) ? " building" : " at " + m.Detail),
        CommentKind.BuildUp => "close on " + m.Name,
        CommentKind.SetupPin => "firing " + m.Name,
        CommentKind.CubeComplete => "completing " + m.Name,
        CommentKind.NearTarget => "near its target",
        CommentKind.NearFail => "near its fail level",
        CommentKind.Halfway => "halfway to target",
        CommentKind.TimeLow => "running out of time",
        CommentKind.SetupExp or CommentKind.CubeExp => m.Name + " timed out",
        CommentKind.CubeReset => m.Name + " reset",
        CommentKind.Trap => "a failed move",
        CommentKind.StopRun => "a stop run",
        CommentKind.Absorption => "heavy volume going nowhere",
        CommentKind.News => "a headline",
        CommentKind.NewsReaction => "reacting to its headline",
        _ => Market.EnumNames.Name(m.Kind)
    };

    /// <summary>Names naturally joined — "A and B" or "A, B and C".</summary>
    private static string Join(List<string> names) => names.Count > 1
        ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
        : string.Concat(names);

    private CommentLine RoundupLine(CommentEvent e, CommentarySettings s, DateTimeOffset now)
    {
        // Up to 75 s since the oldest merged event counts as "the last minute".
        var lead = (now - e.Merged.Min(x => x.At)).TotalSeconds <= 75
            ? "In the last minute: " : "In the last couple of minutes: ";
        // Tickers are grouped regardless of case. Each group is named after its first event.
        var groups = e.Merged.GroupBy(x => x.Ticker, StringComparer.OrdinalIgnoreCase).ToList();
        string Note(bool spoken)
        {
            var shown = new List<string>();
            foreach (var g in groups.Take(4))
            {
                var head = Named(g.First(), s); // naming applies
                var name = spoken ? head.SaidAs : head.ShownAs;
                // Each ticker lists at most two distinct phrases, for example "X back above VWAP
                // and to a new high".
                shown.Add((name ?? g.Key) + " " + Join([.. g.Select(RoundupPhrase).Distinct().Take(2)]));
            }
            // Four tickers are listed by name, and the rest become "N more".
            if (groups.Count > 4) shown.Add($"{groups.Count - 4} more");
            return lead + Join(shown) + ".";
        }
        var spokenNote = Note(true);
        return new CommentLine(Speaker.Max, Note(false), Pronounce.Spoken(spokenNote, s.Pronunciations), e);
    }

    /// <summary>The lines for one event: combined results, a rollup, a prepared script
    /// or the templates, each cut back to a few sentences.</summary>
    public List<CommentLine> LinesFor(CommentEvent e, CommentarySettings s)
    {
        e = Named(e, s);
        if (e.Kind == CommentKind.Rollup && e.Name == ResultsRollup) return [ResultsLine(e, s)];
        if (e.Kind == CommentKind.Rollup)
        {
            var said = Join(e.Merged.Select(m => Named(m, s).SaidAs ?? m.Ticker).Distinct().ToList());
            var shown = Join(e.Merged.Select(m => Named(m, s).ShownAs ?? m.Ticker).Distinct().ToList());
            const string busy = "Busy stretch: setups firing on {who}. We'll follow them as they play out.";
            return [new CommentLine(Speaker.Max, busy.Replace("{who}", shown),
                Pronounce.Spoken(busy.Replace("{who}", said), s.Pronunciations), e)];
        }
        List<CommentLine> lines;
        // A prepared script is taken off the shelf when used, so it speaks at most once.
        if (_prepared.Remove((e.ArcId, e.Kind), out var prepared))
        {
            PreparedUsed++;
            var hide = s.NoNumbers;
            lines = [new CommentLine(Speaker.Max,
                CommentTemplates.Prefix(e, s) + CommentTemplates.Fill(prepared.Max, e, false, hide),
                Pronounce.Spoken(CommentTemplates.Fill(prepared.Max, e, true, hide), s.Pronunciations), e)];
            // The Riley half is optional. A blank Riley line leaves Max alone.
            if (!string.IsNullOrWhiteSpace(prepared.Riley))
                lines.Add(new CommentLine(Speaker.Riley,
                    CommentTemplates.Prefix(e, s) + CommentTemplates.Fill(prepared.Riley, e, false, hide),
                    Pronounce.Spoken(CommentTemplates.Fill(prepared.Riley, e, true, hide), s.Pronunciations), e));
        }
        else
            lines = _templates.Lines(e, s);
        // Explainers keep up to six sentences. Every other line keeps two.
        var cap = e.Kind == CommentKind.Explainer ? 6 : 2;
        return [.. lines.Select(l => l with { Display = Sentences(l.Display, cap), Spoken = Sentences(l.Spoken, cap) })];
    }

    // ---- memory and follow-ups ----
    public CommentMemory Memory => _memory;
    private readonly CommentMemory _memory = new(null);
    public int FollowUpsSaid { get; private set; }

    private CommentLine ResultsLine(CommentEvent e, CommentarySettings s)
    {
        var all = e.Merged.Select(m => Named(m, s)).ToList();
        var hits = all.Where(m => m.Kind is CommentKind.SetupHit or CommentKind.CubeHit).ToList();
        var misses = all.Where(m => m.Kind is CommentKind.SetupMiss or CommentKind.CubeMiss).ToList();

        string Body(bool spoken)
        {
            string lead;
            if (misses.Count == 0)  // only hits
                lead = _rng.Next(3) switch
                {
                    0 => $"{CountWord(hits.Count)} hits in a minute: {Join(hits, spoken)}.",
                    1 => $"Busy minute, and they're paying: {Join(hits, spoken)}.",
                    _ => $"Hits across the board: {Join(hits, spoken)}."
                };
            else if (hits.Count == 0)  // only misses
                lead = _rng.Next(2) == 0 ? $"{CountWord(misses.Count)} misses at once: {Join(misses, spoken)}."
                    : $"Rough minute: misses on {Join(misses, spoken)}.";
            else
                lead = $"Busy minute: {(hits.Count == 1 ? "a hit on " : "hits on ")}{Join(hits, spoken)}, " +
                       $"{(misses.Count == 1 ? "a miss on " : "misses on ")}{Join(misses, spoken)}.";
            // The leader has the largest absolute move among hits. It is only mentioned when there
            // are at least two hits.
            var best = hits.Where(h => h.MovePct != null).OrderByDescending(h => Math.Abs(h.MovePct!.Value)).FirstOrDefault();
            if (best != null && hits.Count >= 2)
            {
                var name = spoken ? best.SaidAs : best.ShownAs;
                lead += $" {(name ?? best.Ticker)} leads, {(spoken ? Speak.Pct(best.MovePct!.Value) : Speak.ShowPct(best.MovePct))}.";
            }
            return lead;
        }

        return new CommentLine(Speaker.Max, Body(false), Pronounce.Spoken(Body(true), s.Pronunciations), e);
    }

    // ---- helpers ----

    private sealed record Pace(double Silence, double ColorQuiet, double CatchQuiet,
        double BoardEvery, double BanterEvery, double RileyGap);

    /// <summary>
    /// Values in order: Silence, ColorQuiet, CatchQuiet, BoardEvery, BanterEvery, RileyGap, all in
    /// seconds.
    /// </summary>
    private static Pace PaceFor(Chattiness c) => c switch
    {
        Chattiness.Calm   => new(12, 25, 45, 360, 480, 40),
        Chattiness.Lively => new(5, 8, 18, 120, 150, 10),
        _                 => new(8, 15, 30, 180, 240, 20),
    };

    /// <summary>Everything a session accumulated — the board summary, the
    /// Missed shelf, the banter bank — returns to empty for a fresh run.</summary>
    public void Clear()
    {
        // The queued-exchange cooldown resets here. The other "last said" times are not reset by
        // Clear.
        _roundup.Clear(); _minorTimes.Clear(); RoundupsSaid = 0; _memory.Clear();
        _scripted.Clear(); _daySummarySaid = false;
        ExchangesQueued = 0; _lastExchangeQueued = DateTimeOffset.MinValue;
        FollowUpsSaid = 0;
        _named.Clear();
        _queue.Clear(); _missed.Clear(); _board.Clear(); _banter.Clear();
        _announcement = null; _summary = null;
        Skipped.Clear(); _prepared.Clear(); _lastByTicker.Clear(); _sent.Clear();
        AirFreeAt = DateTimeOffset.MinValue;
        _boardHits = _boardMisses = 0;
    }

    // ---- helpers ----

    public static int Tier(CommentKind k) => k switch
    {
        CommentKind.SetupHit or CommentKind.SetupMiss or CommentKind.CubeHit or CommentKind.CubeMiss => 1,
        CommentKind.SetupPin or CommentKind.SetupExp or
        CommentKind.CubeComplete or CommentKind.CubeExp or
        CommentKind.Rollup or CommentKind.Trap or CommentKind.StopRun or CommentKind.News or CommentKind.Gap => 2,
        CommentKind.BuildUp or CommentKind.Halfway or CommentKind.NearTarget or CommentKind.NearFail or
        CommentKind.TimeLow or CommentKind.Absorption or CommentKind.NewsReaction or CommentKind.Premarket or CommentKind.CycleNote => 3,
        CommentKind.Buzz or CommentKind.Futures => 4,
        CommentKind.CubeStart or CommentKind.CubeLevel or CommentKind.CubeReset or
        CommentKind.VwapUp or CommentKind.VwapDown or CommentKind.DayHigh or CommentKind.DayLow or
        CommentKind.BigMove or CommentKind.ChipOn or CommentKind.Busy => 4,
        _ => 5,
    };

    public int Queued => _queue.Count;
    public IReadOnlyList<CommentEvent> Pending(int n = 3) =>
        _queue.OrderBy(e => Tier(e.Kind)).ThenBy(e => e.At).Take(n).ToList();
    /// <summary>Missed moves held for a catch-up line — for the inspector.</summary>
    public int Missed => _missed.Count;
    public int BoardWaiting => _board.Count;
    public int Dropped { get; private set; }
    /// <summary>Prepared scripted speech still unclaimed — for the inspector.</summary>
    public int PreparedCount => _prepared.Count;
    public int PreparedUsed { get; private set; }

    private static bool Big(CommentKind k) => k is CommentKind.BuildUp or CommentKind.SetupPin
        or CommentKind.SetupHit or CommentKind.SetupMiss or CommentKind.CubeComplete
        or CommentKind.CubeHit or CommentKind.CubeMiss or CommentKind.Recap or CommentKind.CatchUp
        or CommentKind.BoardHit or CommentKind.BoardMiss or CommentKind.Trap or CommentKind.StopRun or CommentKind.News;

    /// <summary>A catch-up line for one missed event; null for kinds it doesn't cover.</summary>
    private CommentLine? CatchUpLine(CommentEvent m, DateTimeOffset now, CommentarySettings s)
    {
        var rel = Ago(now - m.At);
        var t = m.Kind switch
        {
            CommentKind.SetupPin => $"{rel}, {{name}} fired on {{ticker}} at {{price}}.",
            CommentKind.CubeComplete => $"{rel}, the {{name}} cube completed on {{ticker}}.",
            CommentKind.SetupHit or CommentKind.CubeHit => $"{rel}, {{ticker}}'s {{name}} hit for {{move}}.",
            CommentKind.SetupMiss or CommentKind.CubeMiss => $"{rel}, {{ticker}}'s {{name}} missed.",
            CommentKind.SetupExp => $"{rel}, {{ticker}}'s {{name}} ran out of time.",
            CommentKind.DayHigh => $"{rel}, {{ticker}} pushed to a new high of the day.",
            CommentKind.DayLow => $"{rel}, {{ticker}} dropped to a new low of the day.",
            CommentKind.VwapUp => $"{rel}, {{ticker}} got back above VWAP.",
            CommentKind.VwapDown => $"{rel}, {{ticker}} slipped under VWAP.",
            CommentKind.BigMove => $"{rel}, {{ticker}} made a fast move, {{move}}.",
            CommentKind.ChipOn => $"{rel}, {{name}} lit up on {{ticker}}.",
            CommentKind.Trap => m.Up
                ? $"{rel}, {{ticker}} broke {{detail}} and snapped back. Shorts got trapped."
                : $"{rel}, {{ticker}} broke above {{detail}} and failed. Longs got trapped.",
            CommentKind.StopRun => m.Up
                ? $"{rel}, {{ticker}} ran the stops under {{detail}} and got bought back."
                : $"{rel}, {{ticker}} ran the stops over {{detail}} and faded.",
            CommentKind.News => $"{rel}, a headline crossed on {{ticker}}: {{detail}}",
            _ => null
        };
        if (t == null) return null;
        var e = Named(m with { Kind = CommentKind.CatchUp }, s);
        var hide = s.NoNumbers;
        var display = t.Replace("{rel}", Ago(now - m.At));
        return new CommentLine(Speaker.Max,
            CommentTemplates.Prefix(e, s) + CommentTemplates.Fill(display, e, false, hide),
            Pronounce.Spoken(CommentTemplates.Fill(display, e, true, hide), s.Pronunciations), e);
    }

    /// <summary>The board line for the results since the last one. With numbers hidden
    /// it never gives a percentage.</summary>
    private CommentLine BoardLine(List<CommentEvent> notes, CommentarySettings s)
    {
        var hide = s.NoNumbers;
        string Say(bool spoken)
        {
            string Name(CommentEvent e)
            {
                var named = Named(e, s);
                var n = spoken ? named.SaidAs : named.ShownAs;
                return n ?? e.Ticker;
            }
            string Look(CommentEvent e) => e.MovePct is { } p && !hide ? " for " + (spoken ? Speak.Pct(p) : Speak.ShowPct(p)) : "";
            var wins = notes.Where(n => n.Kind == CommentKind.BoardHit).ToList();
            var losses = notes.Where(n => n.Kind == CommentKind.BoardMiss).ToList();
            if (notes.Count == 1)
            {
                var only = notes[0];
                // A single board hit whose Detail is "cube" reads as a cube payout and never
                // includes a percentage.
                var w = only.Detail == "cube";
                if (only.Kind != CommentKind.BoardHit) return $"Around the board, {Name(only)}'s {only.Name} missed.";
                if (w) return "Elsewhere, the " + only.Name + " cube paid on " + Name(only) + ".";
                return "Around the board, " + Name(only) + "'s " + only.Name + " hit" + Look(only) + ".";
            }
            var parts = new List<string>();
            // Hit and miss counts include repeats. The names are deduplicated.
            if (wins.Count > 0) parts.Add($"{wins.Count}{(wins.Count == 1 ? " hit" : " hits")}: {Join([.. wins.Select(Name).Distinct()])}");
            if (losses.Count > 0) parts.Add($"{losses.Count}{(losses.Count == 1 ? " miss" : " misses")}: {Join([.. losses.Select(Name).Distinct()])}");
            return $"Around the board in the last few minutes, {string.Join("; ", parts)}.";
        }
        // One event stands for the whole board line.
        var ev = new CommentEvent { Kind = CommentKind.BoardNote, Ticker = notes[0].Ticker, At = notes[^1].At };
        return new CommentLine(Speaker.Max, "Board · " + Say(false), Pronounce.Spoken(Say(true), s.Pronunciations), ev);
    }

    /// <summary>A rough spoken age for a catch-up line.</summary>
    private static string Ago(TimeSpan t) =>
        t.TotalSeconds < 90 ? "About a minute ago" :
        t.TotalMinutes < 4 ? "A couple of minutes ago" :
        t.TotalMinutes < 8 ? "A few minutes ago" : "Earlier";

    /// <summary>The events' names, deduplicated and naturally joined.</summary>
    internal static string Join(IEnumerable<CommentEvent> xs, bool spoken) => Join(xs.Select(m =>
    {
        var n = spoken ? m.SaidAs : m.ShownAs;
        return n ?? m.Ticker;
    }).Distinct().ToList());

    /// <summary>Small counts as words.</summary>
    internal static string CountWord(int n) => n switch
    {
        2 => "Two",
        3 => "Three",
        4 => "Four",
        5 => "Five",
        _ => n.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>Cut a line back to its first complete sentences — the fallback
    /// spoken form must never dump a whole padded script line.</summary>
    public static string Sentences(string text, int max)
    {
        int ends = 0;
        for (int i = 0; i < text.Length; i++)
            if ((text[i] is '.' or '!' or '?') && (i == text.Length - 1 || text[i + 1] == ' ') && ++ends >= max)
                return text[..(i + 1)];
        // Text with fewer than max sentence ends comes back unchanged. A max of zero or less still
        // cuts at the first sentence end.
        return text;
    }

}
