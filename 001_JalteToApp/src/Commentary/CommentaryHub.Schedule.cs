using System.IO;
using System.Text.Json;
using System.Globalization;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// Runs the commentary: the overlay's market strip, the session stats and the session schedule.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>The futures strip on the overlay: each index's change in percent, with the quote's age
    /// when it isn't fresh.</summary>
    void MarketStrip(bool show)
    {
        if (_server == null) return;
        // Turning the strip off sends an empty item list so the overlay clears what it shows.
        if (!show || !_s.FuturesTalk) { _server.Broadcast("{\"t\":\"market\",\"items\":[]}"); return; }
        var quotes = _board.CommentaryFutures();
        var items = new List<object>();
        foreach (var (folder, name) in FuturesNames)
        {
            var q = quotes.FirstOrDefault(x => x.Folder == folder);
            if (q == null) continue;
            // A quote with no change, or where price minus change is zero, would mean dividing by
            // zero, so it is left off the strip.
            if (q.Change is not { } ch || q.Price - ch == 0) continue;
            var age = QuoteAge.Describe(Stamp(q.AsOf), DateTimeOffset.Now, q.Source, YahooMarketQuoteClient.SymbolFor(folder), true, false);
            items.Add(new
            {
                symbol = name,
                pct = Math.Round(ch / (q.Price - ch) * 100, 2),
                age = age.Kind == QuoteFreshness.Fresh ? "" : age.Short,
            });
        }
        _server.Broadcast(JsonSerializer.Serialize(new { t = "market", title = "FUTURES", items }, Json));
    }

    // ====================================================================
    // Demo
    // ====================================================================

    /// <summary>A demo premarket beat: the futures line and strip first, then a mover from the demo board.</summary>
    void DemoPremarket(int step)
    {
        if (step == 0) { FuturesLine(DateTimeOffset.Now, RecNow); MarketStrip(true); }
        else if (_demoBoard is { Tickers.Count: > 0 } b) PremarketMover(b.Tickers[Math.Min(2, b.Tickers.Count - 1)],
            DateTimeOffset.Now, RecNow, force: true);
    }

    /// <summary>Starts counting the show's numbers for the session just opened.</summary>
    void StartStats()
    {
        // Without a session there is nothing to count. SaveStats then returns early until the next
        // start.
        _stats = _session is null ? null : new SessionStats
        {
            Start = _session.Started,
            Kind = _demo ? "test" : "manual",
            Name = _demo ? "Test Session" : "Commentary",
        };
        _statsSaved = DateTimeOffset.Now;
    }

    /// <summary>Writes the show's numbers to the session folder; the end time only when it's final.</summary>
    void SaveStats(bool final, string post = null)
    {
        var stats = _stats;
        var session = _session;
        if (stats is null || session is null) return;
        // A session from the timetable renames the stats and marks them scheduled, but a test run
        // keeps its "test" kind.
        if (session.SessionName.Length > 0)
        {
            stats.Name = session.SessionName;
            if (stats.Kind != "test") stats.Kind = "scheduled";
        }
        stats.Recorded |= _everRecorded;
        stats.Streamed |= session.Streamed;
        // Counters only grow. The director's and LLM counters may start again after a restart, so
        // taking the max keeps the larger count that was already saved.
        stats.Parts = Math.Max(stats.Parts, session.Part);
        stats.Dropped = Math.Max(stats.Dropped, _director.Dropped);
        stats.Roundups = Math.Max(stats.Roundups, _director.RoundupsSaid);
        stats.FollowUps = Math.Max(stats.FollowUps, _director.FollowUpsSaid);
        stats.Exchanges = Math.Max(stats.Exchanges, _director.ExchangesQueued);
        stats.AiLines = Math.Max(stats.AiLines, LlmPrepared);
        stats.AiBanter = Math.Max(stats.AiBanter, LlmBanter);
        stats.AiErrors = Math.Max(stats.AiErrors, LlmErrors);
        stats.Headlines = Math.Max(stats.Headlines, NewsCount);
        if (final) stats.End = DateTimeOffset.Now;
        if (post != null) stats.YouTubePost = Path.GetFileName(post);
        stats.Save(session.Folder);
    }

    /// <summary>Checkpoints what's happened so far, every minute, so a restart can't take it away.</summary>
    void TickStats(DateTimeOffset now)
    {
        // Checkpoints at most once a minute; _statsSaved moves forward only when a save runs, so
        // ticks in between cost nothing.
        if ((now - _statsSaved).TotalSeconds < 60) return;
        _statsSaved = now;
        // SaveStats reads _session, which other paths replace under the same lock.
        lock (_sessionLock) SaveStats(false);
    }

    // ====================================================================
    // Automatic sessions
    //
    // A tick every five seconds runs due sliders and the filler job and
    // checks the session timetable: it starts and ends sessions on its own,
    // with their wrap-up, sign-off and announcements. Start now and Skip
    // today stay available for when the schedule's wrong.
    // ====================================================================

    /// <summary>Where the schedule reads the settings. Without it, the running settings are used, or the
    /// file on disk while nothing runs.</summary>
    public Func<CommentarySettings> SettingsProvider { get; set; }

    /// <summary>
    /// A SettingsProvider takes precedence. While nothing runs, the file is read fresh on every
    /// call, which is once per five-second tick.
    /// </summary>
    CommentarySettings ScheduleSettings() => SettingsProvider?.Invoke() ?? (Running ? _s : CommentarySettings.Load(_dataRoot));

    /// <summary>
    /// Uses the clock date of the Eastern time as given, not the UTC date, so late evening ET stays
    /// on the same day.
    /// </summary>
    static DateOnly DayOf(DateTimeOffset et) => DateOnly.FromDateTime(et.DateTime);

    /// <summary>Today's sessions with their real Eastern times, in the order they run.</summary>
    public List<PlannedSession> TodayPlan(CommentarySettings s)
    {
        var et = SessionSlicePlan.EasternNow();
        return SchedulePlan.For(s.Schedule, DayOf(et), et.Offset);
    }

    /// <summary>The session in progress, if any.</summary>
    public PlannedSession ActiveSession => _active;
    /// <summary>True once today's wrap-up is under way.</summary>
    public bool WrapUpActive => _wrapUp;
    /// <summary>True while the timer is checking the schedule.</summary>
    public bool ScheduleArmed => _schedTimer != null;
    /// <summary>Announcements still seated in the active session's plan.</summary>
    public int PlannedAnnouncementsLeft => _annPlan?.Count ?? 0;

    /// <summary>Starts the schedule timer, unless the schedule is off and no session is active.</summary>
    public void ArmSchedule()
    {
        // The timer keeps going while a session is active even with the schedule off, so that
        // session can still wrap up and sign off.
        if (!ScheduleSettings().Schedule.On && _active == null)
        {
            DisarmSchedule();
            return;
        }
        // Arming twice must not add a second timer and a second tick handler.
        if (_schedTimer != null) return;
        _schedTimer = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(5) };
        _schedTimer.Tick += (_, _) => _ = ScheduleTickAsync();
        _schedTimer.Start();
        KeepAwake(true);
        Note("Schedule on. " + NextSessionText(ScheduleSettings()));
    }

    public void DisarmSchedule()
    {
        if (_schedTimer == null) return;
        _schedTimer.Stop();
        _schedTimer = null;
        KeepAwake(false);
        Note("Schedule off.");
    }

    public string NextSessionText(CommentarySettings s)
    {
        if (!s.Schedule.On && _active == null) return "Schedule off.";
        if (_active is { } now)
            return "Now: " + now.Session.Title + " until " + now.End.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET" + (_wrapUp ? " · wrap-up" : "") +
                   (_annPlan is { Count: > 0 } a ? " · " + a.Count + " announcement" + (a.Count == 1 ? "" : "s") + " planned" : "");
        var et = SessionSlicePlan.EasternNow();
        var c = TodayPlan(s).FirstOrDefault(p => p.End > et.AddMinutes(1) && !_sessionDone.Contains(p.Key) && !_userStopped.Contains(p.Key));
        if (c != null)
        {
            var mins = (int)Math.Ceiling((c.Start - et).TotalMinutes);
            return mins > 0
                ? "Next: " + c.Session.Title + " at " + c.Start.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET (in " + (mins >= 60 ? (mins / 60) + " h " + (mins % 60) + " min" : mins + " min") + ")"
                : "Starting " + c.Session.Title + "…";
        }
        var day = MarketCalendar.NextTradingDay(DayOf(et));
        var n = SchedulePlan.For(s.Schedule, day, et.Offset).FirstOrDefault();
        return n == null ? "No sessions planned." : "Next: " + n.Session.Title + " " + day.ToString("ddd", CultureInfo.InvariantCulture) + " at " + n.Start.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET";
    }

    /// <summary>One pass of the timer.</summary>
    async Task ScheduleTickAsync()
    {
        // A tick can await starts and stops for a long time. This flag stops the next tick from
        // overlapping it, and the test run keeps the schedule out.
        if (_scheduleBusy || _demo) return;
        _scheduleBusy = true;
        try
        {
            var now = SessionSlicePlan.EasternNow();
            DueAutoSliders(now);
            var s = ScheduleSettings();
            DueFillerJob(s);
            if (!s.Schedule.On && _active == null)
            {
                DisarmSchedule();
                return;
            }
            // Read again after the slider and filler work, so the session checks use the current
            // time.
            var et = SessionSlicePlan.EasternNow();
            var plan = TodayPlan(s);

            if (_active is { } p)
            {
                // The commentary stopped outside the schedule. The session counts as done so the
                // next tick doesn't start it again today.
                if (!Running)
                {
                    _sessionDone.Add(p.Key);
                    EndActive();
                    return;
                }
                // When WrapUpAt equals End, the session has no wrap-up.
                if (!_wrapStarted && p.WrapUpAt < p.End && et >= p.WrapUpAt)
                {
                    _wrapStarted = true;
                    StartWrapUp(p, s);
                }
                // Close the segment early enough that the sign-off finishes with a little room to spare.
                if (!_signedOff && et >= p.End.AddSeconds(-45))
                {
                    _signedOff = true;
                    SignOff(p, plan, s);
                }
                if (et >= p.End)
                {
                    _sessionDone.Add(p.Key);
                    // Read before EndActive, which clears the session state.
                    var byUs = _activeStartedByUs;
                    EndActive();
                    Note("Session ended: " + p.Session.Title + ".");
                    // Only commentary this schedule started is stopped. Commentary that was
                    // already running when the session joined keeps running.
                    if (byUs)
                    {
                        // Let the sign-off and its slider finish before Play-by-Play stops.
                        await WaitForSliderAsync(TimeSpan.FromSeconds(Math.Clamp(s.SegmentMusicMaxSeconds, 5, 120) + 40));
                        await StopAsync(TimeSpan.FromSeconds(40));
                    }
                }
                return;
            }

            // No session running: find the next one coming.
            var next = plan.FirstOrDefault(p => p.End > et.AddMinutes(1) && !_sessionDone.Contains(p.Key) && !_userStopped.Contains(p.Key));
            if (next == null) return;

            // Two minutes out, precheck in the background what the start will use.
            if (et >= next.Start.AddMinutes(-2) && et < next.Start && _precheckedFor != next.Start)
            {
                _precheckedFor = next.Start;
                _ = PreflightAsync(s, next);
            }
            // Nothing starts before the start time or in the final minute of the session.
            if (et < next.Start || et >= next.End.AddMinutes(-1)) return;
            // Scheduled shows are Creator Studio's, which comes with the Floor plan only.
            if (PlayByPlaySettings.Licensed < PlayPlan.Floor) return;

            // A Play-by-Play stream that's already going stops for the session.
            if (PlayRunning)
            {
                Note("Schedule: Play-by-Play stops for " + next.Session.Title + ".");
                await StopAsync(TimeSpan.FromSeconds(8));
            }
            if (Running)
            {
                _activeStartedByUs = false;
                Note("Schedule: " + next.Session.Title + " joins the commentary that's already running.");
            }
            else
            {
                // Holds the opening before StartAsync, and drops the hold again if the start
                // fails.
                HoldForOpening();
                var (recordSegment, streamSegment) = StreamGate(next.Session);
                var err = await StartAsync(s, false, recordSegment, "_" + Slug(next.Session.Name), streamSegment);
                if (err != null)
                {
                    _openingHoldUntil = DateTimeOffset.MinValue;
                    // A failed start is marked done, so the timer does not retry it every five
                    // seconds.
                    _sessionDone.Add(next.Key);
                    Note("Schedule: couldn't start " + next.Session.Title + ": " + err);
                    return;
                }
                _activeStartedByUs = true;
            }
            BeginActive(next, s, et);
        }
        finally
        {
            _scheduleBusy = false;
        }
    }

    /// <summary>A session name as a folder suffix: lower case, anything but letters and digits as dashes.</summary>
    static string Slug(string name)
    {
        // For example, "Pre-Market Open!" becomes "pre-market-open". A name with no letters or
        // digits falls back to "session".
        var slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return slug is { Length: > 0 } ? slug : "session";
    }

    /// <summary>Makes p the active session: opens its segment, resets the carry-over on a new day and plans
    /// the session's announcements.</summary>
    void BeginActive(PlannedSession p, CommentarySettings s, DateTimeOffset et)
    {
        _active = p;
        _closingHold = false;
        // The hold is set again after any hold from a start, so the opening segment leads.
        HoldForOpening();
        PlanAutoSliders(p, s);
        lock (_sessionLock)
            if (_session != null)
                _session.SessionName = p.Session.Title;
        _wrapStarted = false;
        _signedOff = false;
        _wrapUp = false;

        Note("Session started: " + p.Session.Title + " (until " + p.End.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET" + (p.WrapUpAt < p.End ? ", wrap-up at " + p.WrapUpAt.ToString("h:mm", CultureInfo.InvariantCulture) : "") + ").");
        var start = p.Start.Hour * 60 + p.Start.Minute;
        // 570 minutes is 9:30, so this check applies only to sessions that start earlier than
        // that.
        if (start < 570)
        {
            var missing = _board.PremarketCoverage(start, p.End.Hour * 60 + p.End.Minute);
            if (missing != null) Note("⚠ " + missing);
        }
        var watching = s.Priority.Select(t => SayName(t.Ticker)).Take(4).ToList();
        var opening = SessionLines.Opening(p.Session.Title, et, watching, _glossRng);
        OpenSegmentAsync(p, "🎬 " + p.Session.Title + (watching.Count > 0 ? " · watching " + string.Join(", ", s.Priority.Select(t => Shown(t.Ticker)).Take(4)) : ""), opening);

        var day = DayOf(et).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Carry-over resets on a new Eastern day, so leftovers never reach into the next day.
        if (_carryDay != day)
        {
            _carry.Clear();
            _carryDay = day;
        }

        // No announcement targets set at all: announcements follow the Announcements tab.
        var sch = s.Schedule;
        // A null plan means the Announcements tab decides. An empty plan means none at all for
        // this session.
        if (sch.AnnouncementTargets.Count == 0)
        {
            _annPlan = null;
            return;
        }
        if (!p.Session.Announcements) 
        {
            _annPlan = []; 
            Note("Announcements: off for " + p.Session.Title + ".");
            return;
        }

        // Each announcement's target for this session, plus what earlier sessions carried over.
        var targets = s.Announcements.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Text))
                                     .Select(x => (x.Id,
                                             Target: sch.Target(x.Id, p.Session.Id)
                                                   + (sch.CarryOver && _carry.TryGetValue(x.Id, out var c) ? c : 0))).ToList();
        // Targets that add up to nothing leave the announcements to the Announcements tab.
        if (targets.Sum(t => t.Target) == 0)
        {
            _annPlan = null;
            Note("Announcements in " + p.Session.Title + ": no targets set for it, so they follow the Announcements tab (times per day" + (s.AnnouncementsOn ? ")." : "; that's switched off there)."));
            return;
        }
        else
        {
            // The carry-over has now been folded into the targets. It is cleared here so it isn't
            // counted twice, then refilled below with whatever didn't fit.
            _carry.Clear();
            _annPlan = SchedulePlan.Announcements(sch, p, targets);
            var planned = _annPlan.Count;
            if (_stats != null) _stats.AnnouncementsPlanned += planned;
            var asked = targets.Sum(t => t.Target);
            if (planned < asked && sch.CarryOver)
                foreach (var g in targets)
                {
                    // For example, a target of 3 where only 1 was seated carries 2 to the next
                    // session.
                    var left = g.Target - _annPlan.Count(x => x.Id == g.Id);
                    if (left > 0) _carry[g.Id] = left;
                }
            Note("Announcements planned for " + p.Session.Title + ": " + planned + (planned > 0 ? " (" + string.Join(", ", _annPlan.Select(x => x.At.ToString("h:mm", CultureInfo.InvariantCulture))) + ")" : "") + (planned < asked ? "; " + (asked - planned) + " didn't fit" + (sch.CarryOver ? " (carried to the next session)" : "") + "." : "."));
        }
    }

    /// <summary>The next scheduled announcement that is due now.</summary>
    CommentaryAnnouncement DueScheduledAnnouncement(DateTimeOffset now)
    {
        if (_annPlan is not { Count: > 0 }) return null;
        // Picks the first due entry in plan order, not necessarily the earliest time. The entry is
        // removed even when its announcement has since been disabled, and then the method returns
        // null.
        var i = _annPlan.FindIndex(x => x.At <= now);
        if (i < 0) return null;
        var id = _annPlan[i].Id;
        _annPlan.RemoveAt(i);
        return _s.Announcements.FirstOrDefault(x => x.Id == id && x.Enabled && !string.IsNullOrWhiteSpace(x.Text));
    }

    void StartWrapUp(PlannedSession p, CommentarySettings s)
    {
        _wrapUp = true;
        var mins = s.Schedule.RecapFor(p.Session); // per-session length when set; 0 measures the session
        // Zero measures from the session's start to now, rounded up. Anything under 5 minutes is
        // raised to 5 below.
        var minutes = mins == 0
            ? (int)Math.Ceiling((DateTimeOffset.Now - p.Start).TotalMinutes)
            : mins;
        Note("Wrap-up: " + p.Session.Title + ".");
        RecapNow(Math.Max(5, minutes), s.Schedule.ScoreboardCard ? p.Session.Title : null);
        if (s.SliderAutoScoreboard) PlaySliderAsync(SliderKind.Scoreboard);
    }

    void SignOff(PlannedSession p, List<PlannedSession> plan, CommentarySettings s)
    {
        // Skips sessions the user stopped. Sessions already done still count, and a session that
        // started earlier is never chosen.
        var next = plan.FirstOrDefault(x => x.Start > p.Start && !_userStopped.Contains(x.Key));
        var line = SessionLines.Closing(p.Session.Title, s.Schedule.SignOff, next?.Start, next?.Session.Title, _glossRng);
        // The sign-off is queued: nothing else plays until the session ends.
        _closingHold = true;
        // So the sign-off is the last thing the show says, not the last line of a breaking story that runs past it.
        _director.Clear();
        SayDirect(Speaker.Gloss, "👋 " + line, line);
        CloseSegmentAsync(p, next == null ? "Back tomorrow" : "Back at " + next.Start.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET · " + next.Session.Title);
    }

    /// <summary>The session is over: unsent announcements carry over when the schedule says so, and the
    /// overlay's scoreboard clears.</summary>
    void EndActive()
    {
        // Unsent announcements are added to whatever carry-over already exists, grouped by id.
        if (_annPlan is { Count: > 0 } && ScheduleSettings().Schedule.CarryOver)
            foreach (var g in _annPlan.GroupBy(x => x.Id))
                _carry[g.Key] = (_carry.TryGetValue(g.Key, out var c) ? c : 0) + g.Count();
        _active = null;
        _closingHold = false;
        _openingHoldUntil = DateTimeOffset.MinValue;
        _annPlan = null;
        _wrapUp = false;
        _wrapStarted = false;
        _signedOff = false;
        // The hold flags are cleared so a session ending early doesn't keep the show silent.
        _server?.Broadcast("{\"t\":\"score\",\"clear\":true}");
    }

    /// <summary>The Start now button: runs one session right away, the way the timer would, and arms the
    /// timer if it's off.</summary>
    public async Task<string> StartSessionNowAsync(CommentarySettings s, ScheduledSession sess)
    {
        if (_active is { } running) return running.Session.Title + " is running now. Stop it first.";
        // Sets the same busy flag as the tick, so the timer can't start a session at the same
        // time.
        if (_demo || _scheduleBusy) return _demo ? "The test is running. Stop it first." : "The schedule is busy starting or stopping a session. Try again in a few seconds.";
        var et = SessionSlicePlan.EasternNow();
        var p = SchedulePlan.StartNow(s.Schedule, sess, et, TodayPlan(s));
        if (p == null) return "Can't start " + sess.Name + ": check its start / end times (or the next session starts in under 5 minutes).";
        _scheduleBusy = true;
        try
        {
            _userStopped.Remove(p.Key);
            // Clearing both sets lets the timer treat this run like any other and end it at End.
            _sessionDone.Remove(p.Key); // a new run, even for a session that's been stopped earlier
            if (Running)
            {
                _activeStartedByUs = false;
            }
            else
            {
                HoldForOpening();
                var (recordSegment, streamSegment) = StreamGate(sess);
                var err = await StartAsync(s, false, recordSegment, "_" + Slug(sess.Name), streamSegment);
                if (err != null)
                {
                    _openingHoldUntil = DateTimeOffset.MinValue;
                    return "Couldn't start " + sess.Name + ": " + err;
                }
                _activeStartedByUs = true;
            }
            Note("Start now: " + sess.Name + " until " + p.End.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET.");
            BeginActive(p, s, et);
        }
        finally { _scheduleBusy = false; }
        // Arms the timer even with the schedule off, because ArmSchedule would disarm it and the
        // session needs ticks to reach its end.
        if (_schedTimer == null)
        {
            _schedTimer = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(5) };
            _schedTimer.Tick += (_, _) => _ = ScheduleTickAsync();
            _schedTimer.Start();
            KeepAwake(true);
        }
        return null;
    }

    /// <summary>A user-initiated stop of the session in progress (the Stop commentary button): remembered so the
    /// scheduler doesn't restart that same session.</summary>
    public Task StopByUserAsync()
    {
        // Recorded before stopping. The next tick then sees the commentary isn't running and marks
        // the session done.
        if (_active is { } a) _userStopped.Add(a.Key);
        return StopAsync();
    }

    /// <summary>The Skip today button: skips the rest of today's schedule, or brings it back.</summary>
    public void SkipToday(CommentarySettings s, bool skip)
    {
        // Only the setting changes here. Saving it and acting on it are left to the caller.
        s.Schedule.SkipDay = skip ? DayOf(SessionSlicePlan.EasternNow()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        Note(skip ? "Schedule: skipping the rest of today." : "Schedule: today's sessions are back on.");
    }
}
