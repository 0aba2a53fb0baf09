using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTo.App.Services;
using JalteTo.Core.Commentary;
using System.Threading.Channels;
using System.Windows.Threading;
using JalteTo.Core.Files;
using JalteTo.Core.Market;


namespace JalteTo.App.Commentary;

public sealed partial class CommentaryHub : IDisposable
{
    // ---- Play-by-Play --------------------------------------------

    /// <summary>While the market is closed, the single Play-by-Play voice skips price
    /// moves; headlines, the calendar and the pre-market lines still play.</summary>
    private bool PlayMarketClosedSkip(CommentKind kind)
    {
        // Headlines, earnings, the calendar, the market note and the pre-market and futures reads
        // are always let through. Every check here is skipped unless a single Play-by-Play voice
        // is set, and it is also skipped in either demo, whose prices are made up.
        if (_s.SingleVoice == null || _playDemo || _demo
            || kind is CommentKind.MarketNote or CommentKind.Headline or CommentKind.Earnings
                or CommentKind.Calendar or CommentKind.PremarketMovers or CommentKind.FuturesRead)
            return false;
        if (RegularHoursOpen(SessionSlicePlan.EasternNow()))
        {
            // Clearing the flag here means the next closed spell posts its note again, once.
            _playClosedNoted = false;
            return false;
        }
        // The closed note is posted once per closed spell, not once per skipped line.
        if (!_playClosedNoted)
        {
            _playClosedNoted = true;
            Note("Market closed: Play-by-Play won't call price moves until 9:30 ET (headlines and the pre-market report still play).");
        }
        return true;
    }

    /// <summary>True only while a Play-by-Play studio is on the air.</summary>
    public bool PlayRunning => Running && _s.SingleVoice != null;

    /// <summary>Silence the voice for a span, without stopping the feed. Zero or less unmutes.</summary>
    public void MuteFor(TimeSpan span)
    {
        // MinValue unmutes, because DateTimeOffset.Now is never earlier than it, so VoiceMutedNow
        // falls through to the quiet-hours check.
        _muteUntil = span > TimeSpan.Zero ? DateTimeOffset.Now + span : DateTimeOffset.MinValue;
        Note(span > TimeSpan.Zero
            ? "Muted until " + _muteUntil.ToString("h:mm tt", CultureInfo.InvariantCulture) + "."
            : "Unmuted.");
    }

    public DateTimeOffset MutedUntil => _muteUntil;

    /// <summary>Muted by hand, or inside the Play-by-Play quiet hours.</summary>
    private bool VoiceMutedNow()
        => DateTimeOffset.Now < _muteUntil
           || (_s.SingleVoice != null && _s.Play is { } p && p.IsQuiet(SessionSlicePlan.EasternNow()));

    /// <summary>Start the stack, with the studio's saved know-how in it.
    /// Play-by-Play adds on: its voice, its follow list, and the chart
    /// sidecars. Refuses when there is nothing on the board to call.</summary>
    public async Task<string?> StartPlayByPlayAsync(CommentarySettings settings)
    {
        // Starting while already running is a no-op with no error message.
        if (Running) return null;
        var p = settings.Play ?? new PlayByPlaySettings();
        var run = PlayFeatures.Build(settings, PlayWindowsVoice(p.Voice), _source.CommentaryBoardTickers());
        if (run.Tickers.Count == 0)
            return "Add some tickers to the dashboard first: Play-by-Play follows the board.";
        // A fresh start clears any mute left from the last run.
        _muteUntil = DateTimeOffset.MinValue;
        var err = await StartAsync(run, announce: false, record: false);
        if (err == null)
            Note($"Play-by-Play ({PlayFeatures.Name(p.Plan)}"
                 + (p.TestPlan != null && PlayByPlaySettings.TestingAllowed ? ", testing" : "")
                 + $"): {ShownName(p.Voice)} calls {string.Join(", ", run.Tickers.Select(t => t.Ticker))} in full, HIT / MISS on the rest of the board.");
        PlayChanged?.Invoke();
        return err;
    }
    /// <summary>The installed voice a Play-by-Play speaker option speaks with.</summary>
    public static string PlayWindowsVoice(Speaker who)
    {
        var all = SpeechEngines.WindowsVoices();
        var hints = who == Speaker.Alex
            ? new[] { "Aria", "Jenny", "Zira", "Hazel", "Susan", "Female" }
            : new[] { "Guy", "David", "Mark", "George", "Male" };
        // Hints are tried in order and the first hint matching any installed voice wins, so "Aria"
        // beats "Zira" when both exist. An empty string is returned when none match.
        return hints.Select(w => all.FirstOrDefault(v => v.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .FirstOrDefault(v => v != null) ?? "";
    }

    /// <summary>The settings as the Play-by-Play studio's voice set, the same
    /// fold <see cref="StartPlayByPlayAsync"/> uses.</summary>
    public static CommentaryVoice PlayVoice(CommentarySettings settings)
    {
        var p = settings.Play ?? new PlayByPlaySettings();
        var run = PlayFeatures.Build(settings, PlayWindowsVoice(p.Voice), null);
        // Alex speaks through the Riley voice set and every other speaker through Max, the same
        // fold StartPlayByPlayAsync uses.
        return p.Voice == Speaker.Alex ? run.Riley : run.Max;
    }

    /// <summary>What the play-by-play voice just said, where the player page can see it.</summary>
    public event Action<PlayCue>? PlaySpoken;
    /// <summary>The stack's own story changed shape (demo started or ended, queue size moved).</summary>
    public event Action? PlayChanged;

    /// <summary>True while the built-in story is rolling.</summary>
    public bool PlayDemoRunning => _playDemo && Running;

    /// <summary>Seconds into the current demo story, or zero when none is running.</summary>
    public TimeSpan PlayDemoElapsed => _playDemoWatch.Elapsed;

    /// <summary>Lines waiting to be said. Read queue counts are exact; the row in
    /// progress is not, which is fine for a number on a button.</summary>
    public int PlayWaiting => Running ? (_work?.Reader.Count ?? 0) + _director.Queued : 0;

    /// <summary>The next few subjects, for a tooltip.</summary>
    public IReadOnlyList<string> PlayUpNext(int n = 3)
        => !Running ? [] : _director.Pending(n).Select(e => $"{(e.Ticker.Length > 0 ? e.Ticker + " · " : "")}{PlayKindLabel(e.Kind)}").ToList();

    /// <summary>Cut off the line being said and move on. A queued line can be
    /// dropped with <see cref="CommentaryDirector.Dismiss"/>; this is for the
    /// one that is already playing.</summary>
    public void SkipCurrent()
    {
        // Stopping a line that already finished throws, which is swallowed here. The field is read
        // with Volatile because the synthesis worker replaces it.
        try { Volatile.Read(ref _playing)?.Stop(); }
        catch (InvalidOperationException) { /* already done */ }
    }

    /// <summary>Mute for a span and tell the player, so its buttons flip rather
    /// than saying what the caller already said. <see cref="MuteFor"/> is
    /// called from tools and bots too, and those should not notify.</summary>
    public void MuteAndNotify(TimeSpan span)
    {
        MuteFor(span);
        PlayChanged?.Invoke();
    }

    /// <summary>One plain-English label per kind, for the queue display. Not
    /// localized: the queue is for the operator's eyes, not the audience.</summary>
    public static string PlayKindLabel(CommentKind k) => k switch
    {
        CommentKind.ArcHit or CommentKind.SetupHit or CommentKind.BounceHit => "HIT",
        CommentKind.ArcMiss or CommentKind.SetupMiss or CommentKind.BounceMiss => "MISS",
        CommentKind.ArcExpired or CommentKind.SetupExpired => "expired",
        CommentKind.SetupArmed => "new setup",
        CommentKind.Convergence => "convergence",
        CommentKind.SetupNearTarget => "near target",
        CommentKind.SetupNearFail => "near fail",
        CommentKind.Headline => "headline",
        CommentKind.NewsReaction => "news reaction",
        CommentKind.FailedBreakout or CommentKind.FailedBreakdown => "trap",
        CommentKind.PremarketMovers or CommentKind.FuturesRead => "pre-market",
        CommentKind.BoardSummary => "roundup",
        CommentKind.Around => "around the board",
        CommentKind.BreakVWAP or CommentKind.LoseVWAP => "VWAP",
        CommentKind.NewHigh => "day high",
        CommentKind.Plunge => "day low",
        CommentKind.Surge => "fast move",
        _ => "note",
    };

    /// <summary>Raised right before a line starts, with what the chart sidecar needs to
    /// show its picture. Only the single Play-by-Play voice raises it.</summary>
    private void RaisePlayCue(CommentLine line, string who, byte[]? wav)
    {
        // Only the single play-by-play voice feeds the player; with no
        // handler, skip the marshal entirely.
        if (_s.SingleVoice == null || PlaySpoken == null) return;
        var e = line.Event;
        var followed = e.Ticker.Length > 0 && _s.For(e.Ticker) != null;
        // With no WAV, the duration is estimated at 60 ms per displayed character, clamped to
        // between 2.5 and 9 seconds. For example, 100 characters gives 6000 ms, and 20 characters
        // gives 1200 ms, raised to 2500.
        var cue = new PlayCue(who, line.Display, e.Ticker, e.Kind,
            $"{e.Glyph} {e.Name}".Trim(), e.Up, e.Entry, e.Target, e.Fail,
            wav != null ? (int)WavPcm.Duration(wav).TotalMilliseconds : Math.Clamp(line.Display.Length * 60, 2500, 9000),
            (_work?.Reader.Count ?? 0) + _director.Queued, _playDemo, followed)
        {
            ArcId = e.ArcId,
            Move = e.MovePct,
            Env = wav != null ? LipSync.Envelope(wav) : "",
        };
        // A UI handler dereferences the view, and a synthesis worker is not on
        // the dispatcher. Marshal it.
        _ui.InvokeAsync(() => PlaySpoken?.Invoke(cue));
    }

    /// <summary>A setup chart went up behind the voice: how long it will sit there.</summary>
    public event Action<double>? PlayChartShown;
    /// <summary>A slider went up before its intro or first slide voice.</summary>
    public event Action<double>? PlaySliderShown;

    /// <summary>
    /// This is null whenever the chart URL is null. The stage page shows the sliders too, so it is the same page.
    /// </summary>
    public string? PlaySliderUrl => PlayChartUrl?.Replace("view=chart", "view=slider", StringComparison.Ordinal);

    /// <summary>Everything setup-shaped the day has made, today, labelled HIT or MISS.</summary>
    public async Task<string?> PlayHitsReportAsync(string? title = null)
    {
        if (!Running || SliderPlaying || !SliderPageConnected) return "The slider frame isn't ready.";
        var hits = await BuildSlidesAsync(SliderKind.Hits);
        var convergence = await BuildSlidesAsync(SliderKind.Convergence);
        var slides = hits.Concat(convergence).ToList();
        if (slides.Count == 0) return "No setup or convergence results yet today.";
        return await PlaySlidesAsync(SliderKind.Hits, title ?? "Setups & Convergence · Hits", slides,
            _s.SliderIntro);
    }

    /// <summary>The day so far, tier counts and the biggest pattern runs.</summary>
    public async Task<string?> PlayScoreboardAsync(string? title = null)
    {
        if (!Running || SliderPlaying || !SliderPageConnected) return "The slider frame isn't ready.";
        var slides = await BuildSlidesAsync(SliderKind.Scoreboard);
        if (slides.Count == 0) return "No results yet today.";
        return await PlaySlidesAsync(SliderKind.Scoreboard, title ?? "Scoreboard", slides, _s.SliderIntro);
    }

    /// <summary>The built-in demo, for Play-by-Play: say what the voice calls,
    /// with no timing knobs a stock run couldn't show. Refuses while a
    /// studio show is running; a running Play-by-Play stops for the demo
    /// and starts again after it.</summary>
    public async Task<string?> PlayDemoAsync(CommentarySettings settings)
    {
        // A second demo request while one runs returns no error and does nothing.
        if (_demo) return null;
        var resume = false;
        if (Running)
        {
            if (!PlayRunning) return "A studio show is running. The demo is for Play-by-Play.";
            resume = true;
            // A running Play-by-Play stops here and resumes after the demo.
            await StopAsync(TimeSpan.FromSeconds(3));              // it is back after the demo
        }
        var p = settings.Play ?? new PlayByPlaySettings();
        // The stack takes whatever lists are live when the demo starts: a
        // prescan the viewer saved a minute ago is what the voice will call.
        var board = _source.CommentaryBoardTickers();
        var followed = PlayFeatures.FollowedOn(p, board);
        // With fewer than three followed tickers, the list is padded from the fixed names,
        // skipping ones already there (case-insensitive), up to five. Three or more are kept as
        // they are. For example, ["AMD"] becomes AMD, NVDA, TSLA, META, PLTR.
        if (followed.Count < 3)
            followed = followed.Concat(new[] { "NVDA", "TSLA", "AMD", "META", "PLTR" }
                    .Where(t => !followed.Contains(t, StringComparer.OrdinalIgnoreCase)))
                .Take(5).ToList();
        _demoBoard = new DemoBoard(_source, followed, DateTimeOffset.Now) { Speed = 2 };
        var run = PlayFeatures.Build(settings, PlayWindowsVoice(p.Voice), _demoBoard.Tickers);
        run.LateLineSeconds = 0;              // no demo knobs in the stack: everything a stock run could show
        run.Traps = true;
        run.SliderIntro = true;
        run.SliderNoMusicSeconds = 20;
        _demoAnnounced = 0;
        _board = _demoBoard;
        _demo = true;
        _playDemo = true;
        _muteUntil = DateTimeOffset.MinValue;
        var err = await StartAsync(run, announce: true, record: false);
        // A failed start puts every demo flag back and points _board at the live source again, so
        // a later live start does not read made-up prices.
        if (err != null) { _board = _source; _demoBoard = null; _demo = false; _playDemo = false; return err; }
        _playDemoWatch.Restart();
        PlayChanged?.Invoke();
        var tk = _demoBoard.Tickers;
        Note($"Play-by-Play demo ({PlayFeatures.Name(p.Plan)}): made-up prices for {string.Join(", ", tk)}.");
        SayDirect(p.Voice, "🎙 This is a Play-by-Play demo with made-up prices.",
            "This is a Play-by-Play demo with made-up prices. Here's how a trading day sounds.");
        // ---- the day's story ---------------------------------------
        // The ordered steps, kept small on purpose: each one asserts only
        // what is true at that moment in a running stack.
        var steps = new HashSet<string>();
        Task? preview = null;
        // The demo has a hard stop at 300 seconds. After 168 seconds it ends early once every step
        // the plan shows has run and the voice is free. It also ends when the board is ended by
        // StopPlayDemo or when the stack stops.
        while (_demo && Running && _demoBoard is { Ended: false } && _playDemoWatch.Elapsed.TotalSeconds < 300    // five minutes, then the bell
               && (_playDemoWatch.Elapsed.TotalSeconds < 168 || !StoryDone()))
        {
            // On watch: the plan line, a beat after the studio opens.
            if (Step("watch", 5))
            {
                var names = string.Join(", ", tk.Take(PlayFeatures.FullTickers(p.Plan)).Select(SpokenTicker));
                SayDirect(p.Voice, $"👀 On watch: {string.Join(" · ", tk.Take(PlayFeatures.FullTickers(p.Plan)))}",
                    $"On watch today: {names}. The opening bell is moments away.");
            }
            // Pre-market: a move, from the hub's clock.
            if (run.PremarketTalk && Step("premarket", 12))
                DemoPremarket(1);
            // A headline, the cheap way: through the story sidecar.
            if (Step("news", 24))
            {
                // This takes the second ticker when there is one, or the first when the list holds
                // only one entry.
                var nn = tk[Math.Min(1, tk.Count - 1)];
                var hl = DemoNews(nn);
                if (SliderPageConnected)
                    _ = StoryAfterLineAsync(nn.ToUpperInvariant(), hl);
            }
            // Sliders wait for a quiet moment, so they never land on a spoken line.
            if (_playDemoWatch.Elapsed.TotalSeconds >= 84 && !steps.Contains("hits") && Idle())
            {
                steps.Add("hits");
                _ = PlayHitsReportAsync();
            }
            // The scoreboard only runs after the hits report has started, so the two sliders keep
            // their order even if the 108-second mark arrives first.
            if (_playDemoWatch.Elapsed.TotalSeconds >= 108 && steps.Contains("hits") && !steps.Contains("score") && Idle())
            {
                steps.Add("score");
                _ = PlayScoreboardAsync();
            }
            // Traps and the Creator Studio preview are shown to the plans below Studio.
            if (p.Plan < PlayPlan.Studio && _playDemoWatch.Elapsed.TotalSeconds >= 126 && !steps.Contains("trap") && Idle())
            {
                steps.Add("trap");
                if (p.Plan == PlayPlan.Solo)
                    SayDirect(p.Voice, "✨ Desk preview: traps",
                        "Here's a preview of the Desk plan: Play-by-Play also calls traps, like this failed breakout.");
                // This forces traps on air for the rest of the demo run.
                _s.Air["traps"] = AirMode.On;
                DemoTrap(tk[0], TrapKind.BreakoutFailed);
            }
            // The studio preview follows the trap step, and StoryDone waits on "studio" for these
            // plans. Reordering the two would keep the loop running until the 300-second cap.
            if (p.Plan < PlayPlan.Studio && _playDemoWatch.Elapsed.TotalSeconds >= 146 && steps.Contains("trap")
                && !steps.Contains("studio") && Idle())
            {
                steps.Add("studio");
                SayDirect(p.Voice, "✨ Creator Studio preview (subject to change)",
                    "And a preview of Creator Studio, where sliders like these can run your own show. What you see here is a preview and may change.");
                preview = StudioPreviewAsync();
            }
            await Task.Delay(500);
        }
        // Let the last read line and the preview play out before the land.
        if (_demo && Running)
        {
            // The preview gets at most 40 seconds before the closing line, so a stuck slider
            // cannot hold the wrap-up.
            if (preview != null) await Task.WhenAny(preview, Task.Delay(TimeSpan.FromSeconds(40)));
            // A slider still on screen is given up to 90 × 500 ms, which is 45 seconds, to finish
            // before the sign-off.
            for (var i = 0; i < 90 && SliderPlaying && _demoBoard is { Ended: false }; i++)
                await Task.Delay(500);
            SayDirect(p.Voice, "That's Play-by-Play.", "That's Play-by-Play. Thanks for watching the demo.");
            await StopAsync(TimeSpan.FromSeconds(12));
        }
        _playDemo = false;
        _playDemoWatch.Reset();
        PlayChanged?.Invoke();
        // A Play-by-Play run that was stopped for the demo is started again with the same
        // settings. This happens even when the demo ended early.
        if (resume) await StartPlayByPlayAsync(settings);
        return null;

        // Nothing queued, nothing in work and no slider up: the moment a
        // scheduled step may begin without landing on a spoken line.
        bool Idle()
            => _director.Queued == 0 && (_work?.Reader.Count ?? 0) == 0 && !SliderPlaying;
        // One step per name, once its time has come and the voice is free.
        bool Step(string name, double secAt)
        {
            // A step fires at most once. It needs its start time to have passed and the queue, the
            // work channel and the slider all to be empty. A late step therefore waits for a gap
            // instead of cutting into a line.
            if (steps.Contains(name) || _playDemoWatch.Elapsed.TotalSeconds < secAt || !Idle()) return false;
            steps.Add(name);
            return true;
        }
        // Every step the plan shows has run and the voice is free.
        bool StoryDone()
            => steps.Contains(p.Plan < PlayPlan.Studio ? "studio" : "score") && Idle();
    }

    /// <summary>Creator Studio's own pictures, just enough to show what the
    /// feature does. Marked as a preview.</summary>
    private async Task StudioPreviewAsync()
    {
        // The 6.5-second wait plus a wait of up to 10 seconds for the voices keeps the preview
        // from landing on the studio line just said.
        await Task.Delay(6500);                          // let the last story line be said
        await WaitForVoicesAsync(TimeSpan.FromSeconds(10));
        if (!Running || !_playDemo || SliderPlaying || !SliderPageConnected) return;
        // Movers are a real Sliders kind; scoreboard is the next-best shape for a demo day.
        var picks = await BuildSlidesAsync(SliderKind.Movers);
        // Movers is tried first, and the scoreboard is the fallback. At most two slides are shown,
        // each for a fixed 14 seconds.
        if (picks.Count == 0) picks = await BuildSlidesAsync(SliderKind.Scoreboard);
        if (picks.Count > 0)
            await PlaySlidesAsync(SliderKind.Movers, "Creator Studio preview · subject to change",
                picks.Take(2).ToList(), false, fixedSeconds: 14);
    }

    /// <summary>The studio saved a setting while the stack is on: re-fold the
    /// tickers, priority rows and follow list in.</summary>
    public void PlayFollowChanged(CommentarySettings settings)
    {
        // The demo's made-up board is not refolded. A save during the demo is picked up by the
        // restart that follows it.
        if (!PlayRunning || _playDemo) return;
        var p = settings.Play ?? new PlayByPlaySettings();
        var run = PlayFeatures.Build(settings, PlayWindowsVoice(p.Voice), _source.CommentaryBoardTickers());
        _s.Tickers = run.Tickers;
        _s.PriorityRows = run.PriorityRows;
        _s.Play.Followed = p.Followed;
    }

    /// <summary>Closed arcs survive after <see cref="CommentaryDirector"/> drops them,
    /// bounded, so the chart menu can still find them.</summary>
    private void KeepClosedArc(string key, CommentArc? arc)
    {
        if (arc == null) return;
        // Only the 40 most recent entries are kept. Re-storing a key overwrites it rather than
        // adding another.
        _closedArcs[key] = arc;
        while (_closedArcs.Count > 40) _closedArcs.Remove(_closedArcs.Keys.First());
    }

    /// <summary>The overlay's stage page (charts, and the sliders, which need a stage or slider page connected), or null
    /// when the studio or its server is not running.</summary>
    public string? PlayChartUrl => Running && _server != null
        ? $"http://localhost:{_s.OverlayPort.ToString(CultureInfo.InvariantCulture)}/overlay?view=stage&k={_s.AccessCode}"
        : null;

    /// <summary>Point the picture at the cue's ticker and arc, with a HIT or MISS
    /// badge. False means no picture could be shown: the studio is not
    /// running, or the cue carries no ticker.</summary>
    public bool PlayShowChart(PlayCue cue)
    {
        if (!Running || cue.Ticker.Length == 0) return false;
        // A missing or unclosed arc leaves arc null, and the chart is drawn live without it.
        _closedArcs.TryGetValue(cue.ArcId, out var arc);
        // The badge names the OUTCOME the voice already said (ArcHit and
        // SetupHit are both HIT; MISS likewise).
        var title = (cue.IsHit ? "HIT " : "MISS ") + (cue.Up ? "▲" : "▼")
                    + (cue.Move is { } mp ? $" {Speak.ShowPct(mp)}" : "");
        var name = cue.Name.Length > 0 ? cue.Name : "Around the board";
        // ShowChart returns null on success, so true means the picture went up.
        return ShowChart(cue.Ticker, name, arc, true, force: true, result: title, resultGood: cue.IsHit,
            seconds: CommentaryHub.PlayChartSeconds) == null;
    }

    /// <summary>One ticker's arcs right now, for the player's right-click menu.</summary>
    public CommentaryChartData? PlayChart(string ticker) => _board.CommentaryChart(ticker);

    /// <summary>End the demo now; it wraps up as if its story had run out.</summary>
    public void StopPlayDemo()
    {
        if (_playDemo && _demoBoard != null) _demoBoard.EndNow();
    }

    private void ResetPremarket()
    {
        _pmCalled.Clear();
        _gapCalled.Clear();
        _lastFuturesLine = _lastMarketStrip = DateTimeOffset.MinValue;
    }

    private void PollExtended(DateTimeOffset now, TimeSpan? rec)
    {
        var et = SessionSlicePlan.EasternNow();
        var day = DateOnly.FromDateTime(et.DateTime);
        // On a new Eastern day, the per-day memories are cleared, so yesterday's movers and gaps
        // can be called again.
        if (day != _pmDay) { _pmDay = day; ResetPremarket(); }
        // The pre and postOpen values are computed before the demo return so the day rollover
        // stays correct in both modes.
        var pre = Premarket.IsPremarket(et);
        // The post-open window runs from Premarket.End until 10:00 ET, on trading days only.
        var postOpen = et.TimeOfDay >= Premarket.End && et.TimeOfDay < new TimeSpan(10, 0, 0)
                       && MarketCalendar.IsTradingDay(et);
        // The day rollover above still runs during the demo. Only the live strip and the calls are
        // skipped.
        if (_demo) return;                       // the demo's tale is the whole show
        // The market strip refreshes at most every 30 seconds.
        if ((now - _lastMarketStrip).TotalSeconds >= 30)
        {
            _lastMarketStrip = now;
            MarketStrip(pre || postOpen);        // the bar exists once, not twice
        }
        // Nothing is called until _primed is set.
        if (!_primed) return;
        // ---- the extended-hours market itself ----------------------
        if (pre && _s.FuturesTalk && (now - _lastFuturesLine).TotalMinutes >= 15)
            FuturesLine(now, rec);
        if (pre && _s.PremarketTalk)
            foreach (var t in _s.Priority)
                PremarketMover(t.Ticker, now, rec);
        // Gap calls stop at 9:45 ET, even though the post-open window runs to 10:00.
        if (postOpen && _s.PremarketTalk && et.TimeOfDay < new TimeSpan(9, 45, 0))
            foreach (var t in _s.Priority)
                GapAtOpen(t.Ticker, now, rec);
    }

    private bool FuturesLine(DateTimeOffset now, TimeSpan? rec)
    {
        var quotes = _board.CommentaryFutures();
        var parts = new List<string>();
        // The oldest series wins the badge, not just the last one read.
        QuoteAgeLabel? oldest = null;
        foreach (var (folder, name) in FuturesNames)
        {
            if (quotes.FirstOrDefault(q => q.Folder == folder) is not { Change: { } ch } q) continue;
            // A zero previous close (price minus change) would divide by zero, so that series is
            // skipped. For example, price 101 with change 1 gives a previous close of 100, so the
            // line reads "up 1.0%".
            if (q.Price - ch == 0) continue;
            var pctv = ch / (q.Price - ch) * 100m;
            // Moves under 0.05% either way are read as "flat".
            parts.Add(name + (Math.Abs(pctv) < 0.05m ? " flat" : (pctv > 0 ? " up " : " down ") + Math.Abs(pctv).ToString("0.0", CultureInfo.InvariantCulture) + "%"));
            var age = QuoteAge.Describe(Stamp(q.AsOf), DateTimeOffset.Now, q.Source,
                YahooMarketQuoteClient.SymbolFor(folder), marketOpen: true);
            // The badge carries the oldest series' age, so one stale series is not hidden behind a
            // fresh one.
            oldest = oldest == null ? age : QuoteAge.Older(oldest, age);
        }
        if (parts.Count == 0) return false;
        _lastFuturesLine = now;
        // "latest" stands in when no age text came back.
        var when = oldest is { Spoken.Length: > 0 } o ? o.Spoken : "latest";
        Emit(new CommentEvent { Kind = CommentKind.FuturesRead, Ticker = "ES", At = now, Rec = rec, Name = when, Detail = JoinParts(parts) });
        return true;
    }

    /// <summary>
    /// Parts are joined with a final "and": [A, B, C] gives "A, B and C", one part gives itself,
    /// and none gives an empty string.
    /// </summary>
    private static string JoinParts(List<string> p) => p.Count > 1
        ? string.Join(", ", p.Take(p.Count - 1)) + " and " + p[^1]
        : string.Concat(p);

    /// <summary>The snapshot stamp to a real offset (unspecified means UTC).</summary>
    private static DateTimeOffset? Stamp(DateTime? t)
        => t is { } d ? new DateTimeOffset(DateTime.SpecifyKind(d, d.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : d.Kind)) : null;

    private void PremarketMover(string ticker, DateTimeOffset now, TimeSpan? rec, bool force = false)
    {
        var pm = _board.CommentaryPremarket(ticker);
        if (pm is not { ChangePct: { } pct }) return;
        if (!force && Math.Abs(pct) < _s.PremarketMovePct) return;
        // A ticker already called is called again only after its move shifts by 1.5 points or
        // more. For example, a call at 3.0% stays silent at 4.2% and speaks at 4.5%. Setting force
        // bypasses both gates.
        if (!force && _pmCalled.TryGetValue(ticker, out var last) && Math.Abs(pct - last) < 1.5m) return;
        _pmCalled[ticker] = pct;
        var age = QuoteAge.Describe(pm.LastAt, DateTimeOffset.Now, pm.Source, null, false, true);
        Emit(new CommentEvent { Kind = CommentKind.PremarketMovers, Ticker = ticker, At = now, Rec = rec, Up = pct >= 0,
            MovePct = Math.Abs(pct), Price = pct >= 0 ? pm.High : pm.Low,
            Detail = age.Kind == QuoteFreshness.Fresh ? "" : age.Spoken });
    }

    /// <summary>Gap-at-open: the first bar's open against the premarket levels, measured from
    /// the previous close. Once per ticker, only while the bell is fresh.</summary>
    private void GapAtOpen(string ticker, DateTimeOffset now, TimeSpan? rec)
    {
        if (_gapCalled.Contains(ticker)) return;
        var pm = _board.CommentaryPremarket(ticker);
        if (pm is null) return;
        var bars = _board.CommentaryBars(ticker);
        if (bars is not { Count: > 0 }) return;
        var open = bars[0].Open;
        var gap = PremarketSnapshot.GapPct(open, pm.PrevClose);
        // Gaps under 0.5% are not called, and a null gap is skipped. The ticker is marked only
        // once a gap is called, so a small gap can still be called later in the window if the open
        // data changes.
        if (gap is not { } g || Math.Abs(g) < 0.5m) return;
        _gapCalled.Add(ticker);
        // The bands are checked in order. An open more than 0.1% over the high is "above", and
        // within 0.2% under the high is "at". The low is mirrored. For example, with a high of
        // 100, 100.2 is above and 99.9 is at.
        var stance = open > pm.High * 1.001m ? ", above the premarket high"
            : open >= pm.High * 0.998m ? ", right at the premarket high"
            : open < pm.Low * 0.999m ? ", under the premarket low"
            : open <= pm.Low * 1.002m ? ", right at the premarket low" : "";
        Emit(new CommentEvent { Kind = CommentKind.GapAtOpen, Ticker = ticker, At = now, Rec = rec, Up = g >= 0,
            MovePct = Math.Abs(g), Price = open, Detail = stance });
    }
}
