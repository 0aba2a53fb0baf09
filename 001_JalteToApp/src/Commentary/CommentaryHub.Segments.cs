using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using Path = System.IO.Path;

namespace JalteTo.App.Commentary;

// The live end: watches the market watcher (read-only), reacts in time, and speaks to the TV window and OBS. Started
// only when the player hits Start.
public sealed partial class CommentaryHub : IDisposable
{
    public string BroadcastText(CommentarySettings s, PlannedSession? p = null)
    {
        // Falls back to the first planned session that hasn't ended yet; with none left, the
        // window becomes now to one hour from now.
        p ??= TodayPlan(s).FirstOrDefault(x => x.End > SessionSlicePlan.EasternNow());
        var now = SessionSlicePlan.EasternNow();
        var start = p?.Start ?? now;
        var end = p?.End ?? now.AddHours(1);
        // At most eight non-blank tickers; a blank name is replaced by the guessed one.
        var tickers = s.Tickers.Where(t => !string.IsNullOrWhiteSpace(t.Ticker))
            .Take(8).Select(t => (t.Ticker.ToUpperInvariant(), string.IsNullOrWhiteSpace(t.Name) ? CommentaryNames.Guess(t.Ticker) : t.Name.Trim())).ToList();
        var post = VideoPost.Build(new VideoPostInput
        {
            SessionName = p?.Session.Title ?? "", ShowName = s.SessionTitle, Start = start, End = end, Tickers = tickers
        });
        // Lines starting "What happened" are dropped from the description before it is joined back
        // with platform newlines.
        var lines = post.Description.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.StartsWith("What happened", StringComparison.Ordinal)).ToList();
        return post.Title + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, lines).Trim();
    }

    // ----- the stream rules: a streaming session goes live only with today's OK; until it's given, the session records
    // only and the room is asked to confirm -----
    public event Action? StreamConfirmNeeded;

    private (bool Record, bool Stream) StreamGate(ScheduledSession sess)
    {
        var choice = Services.StreamingConsent.TodayChoice;
        // A non-streaming session never streams whatever today's choice; it only prompts while the
        // choice is still unanswered.
        if (!sess.Stream)
        {
            if (choice == null)
            {
                Note("Schedule: " + sess.Title + " records; today's confirmation hasn't been answered yet.");
                // Raised on the UI dispatcher because handlers update the window; fire-and-forget
                // so the schedule doesn't wait on the prompt.
                _ = _ui.InvokeAsync(() => StreamConfirmNeeded?.Invoke());
            }
            return (sess.Record, false);
        }
        // A streaming session streams only when today's choice is exactly "stream"; any other
        // answer, or none, keeps the stream off.
        if (choice == "stream") return (sess.Record, true);
        if (choice == "no-stream")
        {
            Note("Schedule: " + sess.Title + " doesn't stream: today was set to no streaming.");
            return (sess.Record, false);
        }
        // Record-only forces recording on even for a session not set to record, so the block is
        // still captured.
        if (choice == "record-only")
        {
            Note("Schedule: " + sess.Title + " records only: today was set to record only.");
            return (true, false);
        }
        // Unanswered or unrecognised choice: record anyway so nothing is lost, and ask the room to
        // confirm.
        Note("Schedule: " + sess.Title + " records only: today's streams weren't confirmed (Go Live confirmation).");
        _ = _ui.InvokeAsync(() => StreamConfirmNeeded?.Invoke());
        return (true, false);
    }

    // ----- a line spoken directly (no anchor dispatch: the redundancy fallback uses these so it doesn't just repeat the dead
    // anchor's own voice) -------
    private void SayDirect(Speaker who, string shown, string said)
    {
        var ev = new CommentEvent { Kind = CommentKind.PreSessionNote, Ticker = "", At = DateTimeOffset.Now, Rec = RecNow, Detail = "session" };
        Enqueue(new CommentLine(who, shown, Pronounce.Spoken(said, _s.Pronunciations), ev), RecNow, SessionSlicePlan.EasternNow().ToString("HH:mm", CultureInfo.InvariantCulture), true);
    }

    private string SayName(string t)
    {
        var configured = _s.For(t)?.Name;
        // A configured name always wins; otherwise the guessed name, and only when there's none
        // the ticker is spelled out.
        if (configured is { Length: > 0 }) return configured.Trim();     // HNST gets "Hanesbrands", not "H-N-S-T"
        return CommentaryNames.Guess(t) is { Length: > 0 } g ? g : CommentaryDirector.SpellTicker(t);
    }

    // Execution-state flags (winbase.h): while held we ask for the system to stay awake (ES_CONTINUOUS |
    // ES_SYSTEM_REQUIRED). Passing ES_CONTINUOUS alone is Windows' documented "release whatever this thread was asking
    // for" call.
    private static void KeepAwake(bool on)
    {
        // 0x80000001 is ES_CONTINUOUS | ES_SYSTEM_REQUIRED; 0x80000000 alone releases the request.
        try { SetThreadExecutionState(on ? 0x80000001u : 0x80000000u); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { } // not Windows: nothing to hold
    }

    // Whether now falls inside a planned segment's lead-in or sign-off window: anchor banter parks there; nobody talks
    // over the title card, and program out shouldn't echo the previous block's wind-down either.
    private bool SegmentHoldsCommentary(DateTimeOffset now) => _closingHold || now < _openingHoldUntil;

    // The intro's title setting holds play-by-play for three minutes: long enough for the opened card to sit on
    // the air with the title music rolling, so the first reads don't land over the bumper.
    private void HoldForOpening() => _openingHoldUntil = DateTimeOffset.Now + TimeSpan.FromMinutes(3);

    // A bumper's running length: pick its track now, say how long it runs, remember when to stop holding the voices.
    // Returns null when there's no track to play.
    public async Task<TimeSpan?> PlaySegmentMusicAsync(bool intro, string sessionName, string? sessionChoice = null, string? sub = null)
    {
        // Returns before picking a track, so nothing is held or broadcast when no slider or stage
        // view is connected.
        if (!Running || !SliderPageConnected) return null;    // nobody loads the picture: queueing the sound alone would read as a broken slider
        var track = SliderMusic.ChooseSegment(SliderMusic.Tracks(MusicFolder), sessionChoice, intro ? _s.IntroMusicDefault : _s.OutroMusicDefault, intro, _sliderRng);
        if (track == null) return null;
        var len = await MusicLengthAsync(Path.Combine(MusicFolder, track));
        var cap = Math.Clamp(_s.SegmentMusicMaxSeconds, 5, 120);
        // With no readable length the bumper runs the full cap; a readable length is clamped to
        // between 4 s and the cap (cap itself 5–120 s), so a 200 s track with a 60 s cap holds for
        // 60 s.
        var hold = TimeSpan.FromSeconds(Math.Clamp(len?.TotalSeconds ?? cap, 4, cap));
        // Set before the broadcast so SliderHoldsVoices is already true when the page starts
        // playing.
        _sliderHolds = true;
        // One extra second past the music keeps the voices held until the slider has actually
        // cleared.
        _sliderUntil = DateTimeOffset.Now + hold + TimeSpan.FromSeconds(1);
        var et = SessionSlicePlan.EasternNow();
        var lookout = string.Join(" · ", _s.Priority.Select(t => Shown(t.Ticker)).Take(5));
        var full = JsonSerializer.Serialize(new { kind = "slider", id = Guid.NewGuid().ToString("N")[..8],
            title = intro ? "Intro" : "Outro",
            headline = intro ? "Starting" : "That's a wrap",
            noNumbers = _s.NoNumbers, track = "/music/" + Uri.EscapeDataString(track) + "?k=" + Uri.EscapeDataString(_s.AccessCode),
            volume = Math.Clamp(_s.SliderMusicVolume, 0.0, 1.0),
            ms = (int)hold.TotalMilliseconds,
            musicMs = (int)hold.TotalMilliseconds,
            sessionTitle = _s.SessionTitle,
            disclaimer = "AI-generated commentary. For education only. Not financial advice.",
            bumpers = new object[] { new { kind = "bumper", intro, sessionName, showName = _s.SessionTitle, date = et.ToString("dddd, MMMM d", CultureInfo.InvariantCulture),
                sub = sub ?? (intro ? (lookout.Length > 0 ? "Watching " + lookout : "") : "Thanks for watching") } } }, Json);
        Note((intro ? "Opening" : "Closing") + " music: " + track + " (" + (int)hold.TotalSeconds + " s).");
        _server?.Broadcast(full);
        return hold;
    }

    // ----- waits (bounded) until the voices are done: nothing queued, nothing being written, and the last line's
    // audio finished a moment ago -----
    private async Task WaitForVoicesAsync(TimeSpan max)
    {
        var until = DateTimeOffset.Now + max;
        while (Running && DateTimeOffset.Now < until)
        {
            DateTimeOffset audioUntil;
            lock (_audioLock) audioUntil = _audioUntil;
            // Done only when nothing is queued, no job is writing, and the last line's audio ended
            // at least 0.8 s ago; a line can be mid-synthesis with an empty queue, so the job flag
            // has to be checked as well.
            if ((_work?.Reader.Count ?? 0) == 0 && Volatile.Read(ref _jobRunning) == 0 && DateTimeOffset.Now >= audioUntil + TimeSpan.FromSeconds(0.8)) return;
            await Task.Delay(250);
        }
    }

    // ----- waits (bounded) for a playing slider to finish -----
    private async Task WaitForSliderAsync(TimeSpan max)
    {
        var until = DateTimeOffset.Now + max;
        while (Running && SliderPlaying && DateTimeOffset.Now < until) await Task.Delay(250);
    }

    // ----- the opener: a short beat, the intro bumper played out in full, then the anchor's opening line -----
    private async Task OpenSegmentAsync(PlannedSession p, string shown, string said)
    {
        try
        {
            // A short beat before the bumper so the page has the session change before the music
            // starts.
            await Task.Delay(2500);
            // Intro bumper: when one plays, wait out its length before the cold open
            if (await PlaySegmentMusicAsync(true, p.Session.Title, p.Session.IntroMusic) is { } intro)
                await Task.Delay(intro + TimeSpan.FromSeconds(0.6));    // a breath between the jingle and the cold open
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TaskCanceledException) { Note("Opening music skipped: " + e.Message); }
        try
        {
            if (Running) await IntroduceForSessionAsync();
            if (Running) { SayDirect(Speaker.RedundantBackup, shown, said); await WaitForVoicesAsync(TimeSpan.FromSeconds(30)); }
        }
        finally { _openingHoldUntil = DateTimeOffset.MinValue; }    // the opener's done talking: play-by-play back to ordinary (also when the wait is cancelled with the Stop button)
    }

    private async Task CloseSegmentAsync(PlannedSession p, string sub)
    {
        try
        {
            // let the last lines finish (bounded), then any slider still on the air
            await WaitForVoicesAsync(TimeSpan.FromSeconds(20));
            // Both waits are bounded at 20 s, so the outro can still go out over a stuck slider or
            // voice queue.
            await WaitForSliderAsync(TimeSpan.FromSeconds(20));
            // Outro bumper
            await PlaySegmentMusicAsync(false, p.Session.Title, p.Session.OutroMusic, sub);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TaskCanceledException) { Note("Closing music skipped: " + e.Message); }
    }

    // Settings preview: plays the opening/closing bumper the same way a session does. The studio has to be running to
    // reach the slider page.
    public async Task<string> TestSegmentMusicAsync(bool intro)
    {
        if (!Running) return "Start commentary (or the test) first: the slider page only gets data while commentary runs.";
        if (SliderPlaying) return "A slider is already playing.";
        var dur = await PlaySegmentMusicAsync(intro, _active?.Session.Title ?? "Test Segment", _active is { } a ? (intro ? a.Session.IntroMusic : a.Session.OutroMusic) : null);
        return dur is { } d ? (intro ? "Opening" : "Closing") + " music playing (" + (int)d.TotalSeconds + " s)."
            : "No " + (intro ? "opening" : "closing") + " music: choose a track, or add an " + (intro ? "intro" : "outro") + "_… file to the music folder.";
    }

    public string MusicFolder => SliderMusic.FolderFor(_dataRoot);

    public bool SliderPlaying => DateTimeOffset.Now < _sliderUntil;

    public bool SliderHoldsVoices => SliderPlaying && _sliderHolds;

    public bool SliderPageConnected => _server?.ClientViews is { } views && (views.Contains("slider") || views.Contains("stage"));

    public decimal? PriceNow(string ticker) => _board.CommentaryCard(ticker)?.Price;

    /// <summary>
    /// Two decimals only when d is 2, otherwise one: 1.234 gives "+1.2%", -0.5 gives "-0.5%", zero
    /// gets a plus sign.
    /// </summary>
    private static string Pc(decimal v, int d = 1) =>
        (v >= 0m ? "+" : "") + v.ToString(d == 2 ? "0.00" : "0.0", CultureInfo.InvariantCulture) + "%";

    private string NameOf(string t)
    {
        var configured = _s.For(t)?.Name;
        if (configured is { Length: > 0 }) return configured.Trim();
        // Unlike SayName, the fallback here is the bare ticker, for display rather than speech.
        return CommentaryNames.Guess(t) is { Length: > 0 } g ? g : t;
    }

    // ----- the last dozen headlines, newest first -----
    private void RememberNews(string ticker, string headline, string source, DateTimeOffset at, string tag, decimal? price, List<string>? bullets)
    {
        _recentNews.Insert(0, (ticker, headline, source, at, tag, price, bullets));
        // Capped at twelve: the oldest (last) entry is dropped once a thirteenth arrives.
        if (_recentNews.Count > 12) _recentNews.RemoveAt(_recentNews.Count - 1);
    }

    internal void NewsBullets(string ticker, string headline, List<string> bullets)
    {
        // Matched on ticker and headline together; a headline no longer in the last twelve is
        // ignored.
        var i = _recentNews.FindIndex(n => n.Item1 == ticker && n.Item2 == headline);
        if (i >= 0)
        {
            var n = _recentNews[i];
            // The tuple is a copy, so it has to be written back into the list for the change to
            // stick.
            n.Item7 = bullets;
            _recentNews[i] = n;
        }
    }

    public async Task<string> PlaySliderAsync(SliderKind kind, string? ticker = null)
    {
        if (!Running) return "Start commentary (or the test) first: the slider page only gets data while commentary runs.";
        if (SliderPlaying) return "A slider is already playing.";
        if (!SliderPageConnected)
        {
            _stats?.SliderSkipped();
            Note("Slider " + SliderKinds.Title(kind) + " skipped: no Slider source is connected in OBS.");
            return "No Slider source is connected in OBS (Overlay & OBS → addresses → Slider), so nothing played and the voices carried on.";
        }
        var slides = await BuildSlidesAsync(kind, ticker);
        if (slides.Count == 0)
        {
            Note("Slider " + SliderKinds.Title(kind) + ": nothing to show, skipped.");
            return "Nothing to show for " + SliderKinds.Title(kind) + " right now.";
        }
        return await PlaySlidesAsync(kind, SliderKinds.Title(kind), slides, _s.SliderIntro, null);
    }

    // ----- a track's length, read by opening it silently (null when it can't be read within four seconds) -----
    private static async Task<TimeSpan?> MusicLengthAsync(string path)
    {
        var done = new TaskCompletionSource<TimeSpan?>();
        var player = new System.Windows.Media.MediaPlayer { Volume = 0 };
        // TrySetResult because open, fail and the timeout can race; only the first result counts.
        player.MediaOpened += (_, _) => done.TrySetResult(player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : null);
        player.MediaFailed += (_, _) => done.TrySetResult(null);
        try
        {
            player.Open(new Uri(path));
            // Whichever finishes first wins: after four seconds without MediaOpened or MediaFailed
            // the length is unknown (null) and the caller falls back to the cap.
            return await Task.WhenAny(done.Task, Task.Delay(4000)) != done.Task ? null : done.Task.Result;
        }
        catch (Exception e) when (e is UriFormatException or InvalidOperationException) { return null; }
        finally { player.Close(); }
    }

    private decimal? PriceOrNull(decimal? p) => _s.NoNumbers ? null : p;

    // ----- a fresh headline: big news (or every story, when so set) gets the story slider, at most every ten minutes
    // and never in the opening quarter hour; the rest goes to the flash queue -----
    private void MaybeNewsSlider(string ticker, string headline, string tag, string source, DateTimeOffset at, List<string>? bullets)
    {
        if (_s.NewsSlider == NewsSliderMode.Off || !SliderPageConnected) return;
        var now = DateTimeOffset.Now;
        var et = SessionSlicePlan.EasternNow();
        var story = _s.NewsSlider == NewsSliderMode.All || (BigNewsTags.Contains(tag) && _s.PriorityFor(ticker) != null);
        // 9:30–9:45 Eastern is the opening quarter hour; stories then are downgraded to flashes.
        var opening = et.TimeOfDay >= new TimeSpan(9, 30, 0) && et.TimeOfDay < new TimeSpan(9, 45, 0);
        if (story && !opening)
        {
            // A story blocked by the ten-minute spacing or a segment hold falls through to the
            // flash queue rather than being lost.
            if ((now - _lastStorySlider).TotalMinutes >= 10 && !SegmentHoldsCommentary(now))
            {
                _lastStorySlider = now;
                _ = StoryAfterLineAsync(ticker, headline);
                return;
            }
        }
        QueueFlash(ticker, headline, tag, source, at, bullets);
    }

    private void QueueFlash(string ticker, string headline, string tag, string source, DateTimeOffset at, List<string>? bullets)
    {
        if (!_s.NewsFlash) return;
        var et = SessionSlicePlan.EasternNow();
        var flash = JsonSerializer.Serialize(new
        {
            kind = "flash", ticker = Shown(ticker), headline, tag = tag == "News" ? "" : tag,
            source = CeoNews.Credit(source),
            time = at.ToOffset(et.Offset).ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET",
            bullet = bullets?.FirstOrDefault() ?? "",
            ms = 10000
        }, Json);
        _flashPending.Add((DateTimeOffset.Now, flash, ticker, headline));
    }

    // ----- one flash at a time, two minutes apart; stale ones (ten minutes) are dropped. When the news balance wants
    // a story and the air is quiet, the flash's headline gets the story slider instead -----
    private void PumpFlashes(DateTimeOffset now)
    {
        // Stale flashes are dropped before any spacing check, so a long hold can't release a
        // backlog of old news.
        _flashPending.RemoveAll(f => (now - f.Item1).TotalMinutes > 10);
        if (_flashPending.Count == 0 || SliderPlaying || (now - _lastFlash).TotalMinutes < 2 || SegmentHoldsCommentary(now) || !SliderPageConnected) return;
        var next = _flashPending[0];
        if (BalanceStoryRoom(now))
        {
            // Only a headline still among the recent twelve can become a story, since the story
            // slide is built from that entry.
            if (QuietFor(now, 6) && _recentNews.Any(n => n.Item1 == next.Item3 && n.Item2 == next.Item4))
            {
                _flashPending.RemoveAt(0);
                _lastStorySlider = now;
                Note("News: quiet air, so " + next.Item3 + "'s headline gets the story slider.");
                _ = StoryAfterLineAsync(next.Item3, next.Item4);
                return;
            }
            // While a story is wanted but the air isn't quiet, the flash waits up to 45 s for a
            // quiet spell before going out as a flash.
            if ((now - next.Item1).TotalSeconds < 45) return;
        }
        _lastFlash = now;
        _flashPending.RemoveAt(0);
        _server?.Broadcast(next.Item2);
        _stats?.Flash();
    }

    private bool BalanceStoryRoom(DateTimeOffset now)
    {
        if (!_s.NewsBalance || _s.NewsSlider == NewsSliderMode.Off || _director.ResultsWaiting) return false;
        var et = SessionSlicePlan.EasternNow();
        if (et.TimeOfDay >= new TimeSpan(9, 30, 0) && et.TimeOfDay < new TimeSpan(9, 45, 0)) return false;
        // Minimum gap since the last story, clamped to 2–30 minutes.
        return (now - _lastStorySlider).TotalMinutes >= Math.Clamp(_s.NewsBalanceMinutes, 2, 30);
    }

    // ----- the story slider after the anchor's line: waits for the voices, gives the bullets a few seconds to arrive,
    // and falls back to a flash when the air is taken -----
    private async Task StoryAfterLineAsync(string ticker, string headline)
    {
        try
        {
            await Task.Delay(1500);
            await WaitForVoicesAsync(TimeSpan.FromSeconds(20));
            // With a model configured, waits up to 16 × 0.5 s = 8 s for the bullets to be
            // attached; without one, no wait.
            for (var i = 0; i < 16 && !string.IsNullOrWhiteSpace(_s.OllamaModel)
                && _recentNews.FirstOrDefault(n => n.Item1 == ticker && n.Item2 == headline).Item7 == null; i++)
                await Task.Delay(500);
            var news = _recentNews.FirstOrDefault(n => n.Item1 == ticker && n.Item2 == headline);
            // Item2 is null only for the default tuple, meaning the headline has left the recent
            // list meanwhile.
            if (!Running || news.Item2 == null) return;
            // When the air is taken the headline is kept as a flash instead of being dropped.
            if (SliderPlaying || _director.ResultsWaiting || SegmentHoldsCommentary(DateTimeOffset.Now))
            {
                QueueFlash(news.Item1, news.Item2, news.Item5, news.Item3, news.Item4, news.Item7);
                return;
            }
            await PlaySlidesAsync(SliderKind.Story, "Breaking news", new List<object> { Story(news) }, false, 16);
        }
        catch (Exception e) when (e is InvalidOperationException or TaskCanceledException) { Note("Story slider skipped: " + e.Message); }
    }

}
