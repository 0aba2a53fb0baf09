using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Threading;
using JalteTo.App.Services;
using JalteTo.Core.Commentary;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Security;

namespace JalteTo.App.Commentary;

/// <summary>
/// The hub's state, its construction, start, stop and teardown, the voice queue and the small
/// helpers the other parts share.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    // ── construction ──────────────────────────────────────────────────────

    private readonly ICommentarySource _source;
    private readonly string _dataRoot;
    private readonly Dispatcher _ui;

    /// <summary>A hub over the dashboard's board; the settings are read from the data folder until it starts.</summary>
    public CommentaryHub(ICommentarySource source, string dataRoot, Dispatcher ui)
    {
        _source = source;
        _board = source;
        Current = this;
        _dataRoot = dataRoot;
        _ui = ui;
        _s = CommentarySettings.Load(dataRoot);
        _audioPull = PullAudioAsync;
        _dispatch = DispatchAsync;
    }

    /// <summary>Stops the show and the schedule and lets go of the overlay server and OBS.</summary>
    public void Dispose()
    {
        DisarmSchedule();
        _ = StopAsync();
        _server?.Dispose();
        _server = null;
        _obs?.Dispose();
        _obs = null;
        if (Current == this) Current = null;
    }

    // ── shared constants ──────────────────────────────────────────────────

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient XHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>How long a chart from the Play-by-Play stays on the board, in seconds.</summary>
    public const int PlayChartSeconds = 12;
    /// <summary>The longest one slide may stay up, in seconds.</summary>
    private const double PerSlideMax = 9;
    /// <summary>The stage message that takes the stage down.</summary>
    private const string StageOff = "{\"type\":\"stage\",\"on\":false}";
    /// <summary>The futures folders the strip and the slider read, with the names shown.</summary>
    private static readonly (string Folder, string Name)[] FuturesNames =
        [("ES", "S&P 500"), ("NQ", "Nasdaq 100"), ("YM", "Dow"), ("RTY", "Russell 2000")];
    /// <summary>The cycle moments a chart can show, by key.</summary>
    private static readonly (string Key, string Label)[] CycleMoments =
        [("higherLow", "Higher low"), ("lowerHigh", "Lower high"), ("zoneHigh", "Top of the zone"), ("zoneLow", "Bottom of the zone")];

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    // ── settings, board and parts ─────────────────────────────────────────

    private CommentarySettings _s;
    /// <summary>The board the hub reads: the dashboard, or the test's made-up one.</summary>
    private ICommentarySource _board;
    private DemoBoard? _demoBoard;
    private readonly CommentaryDirector _director = new();
    private readonly SpeechEngines _speech = new();
    private OverlayServer? _server;
    private ShowSession? _session;
    private SessionStats? _stats;
    private CancellationTokenSource? _cts;
    private DispatcherTimer? _tick;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private readonly Random _rng = new(), _glossRng = new(), _fillerRng = new(), _sliderRng = new();

    /// <summary>The data folder the hub works in.</summary>
    public string DataRoot => _dataRoot;
    /// <summary>True while the show runs (live, Play-by-Play or the test).</summary>
    public bool Running => _cts != null;
    /// <summary>Where the board's prices come from, as the dashboard names it; empty with none.</summary>
    public string PriceSource => _source.CommentaryPriceSource();
    /// <summary>The board's tickers, in the order the board shows them.</summary>
    public IReadOnlyList<string> BoardTickers() => _source.CommentaryBoardTickers();
    /// <summary>Each line the hub logs for the Control Room.</summary>
    public event Action<string>? Logged;
    /// <summary>The avatar folders were read again.</summary>
    public event Action? AvatarsChanged;

    // ── run state ─────────────────────────────────────────────────────────

    private bool _demo, _playDemo, _primed, _wrapUp, _wrapStarted, _signedOff, _closingHold, _activeStartedByUs,
        _layoutByUs, _everRecorded, _obsRecording, _obsPaused, _obsStreaming, _noScanner, _sliderHolds,
        _playClosedNoted, _newsBusy, _newsPrimed, _fillerBusy, _rotationBusy, _scheduleBusy, _xBusy,
        _ollamaWarm, _ollamaNoThink = true, _annMaxNext;
    private bool? _onAirSent;
    private int _demoAnnounced, _rotationIndex, _llmBusy, _llmFails, _llmCount, _jobRunning;
    private double _llmSeconds;
    private Action? _llmNext;
    private PlannedSession? _active;
    private InfoCard? _info;
    private FillerBook? _filler;
    private SoundBank? _soundBank;
    private CompanyProfileCache? _profiles;
    private AnnouncementLog? _annLog;
    private List<(string Id, DateTimeOffset At)>? _annPlan;
    private DispatcherTimer? _schedTimer;
    private (string ticker, string why, DateTimeOffset since)? _spot;
    private string _slotSig = "", _stageJson = StageOff;
    private DateOnly _fillerDay, _pmDay;
    private string? _carryDay, _introDay;
    private DateTimeOffset _precheckedFor, _muteUntil, _openingHoldUntil, _sliderUntil, _chartUntil, _audioUntil,
        _statsSaved, _newsSince, _newsRotationSeen,
        _lastAnnounce = DateTimeOffset.MinValue, _lastBanterAsk, _lastChart, _lastExplainer, _lastFiller, _lastFlash,
        _lastFuturesLine, _lastInfoPush, _lastMarketStrip, _lastNewsPoll, _lastReaction, _lastSliderAt,
        _lastStageCheck, _lastStorySlider, _lastXPoll;
    private DateTime _helpersAt;
    private List<(string, double, long)> _helpersCache = new();
    private readonly Stopwatch _local = new(), _playDemoWatch = new();
    private readonly object _audioLock = new(), _perfLock = new(), _sessionLock = new();

    private readonly Dictionary<string, CommentArc> _arcs = new();
    private readonly Dictionary<string, CommentArc?> _closedArcs = new();
    private readonly Dictionary<string, CardInfo> _cardInfo = new();
    private readonly Dictionary<string, CardState> _cards = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (ConvergencePhase Phase, ConvergenceStatus Status)> _runState = new();
    private readonly Dictionary<string, SetupStatus> _hitState = new();
    private readonly Dictionary<string, DateTimeOffset> _buildUpSeen = new(), _trapScanAt = new(StringComparer.OrdinalIgnoreCase),
        _lastLineByTicker = new(StringComparer.OrdinalIgnoreCase), _debounce = new();
    private readonly Dictionary<string, decimal> _pmCalled = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _carry = new();
    private readonly Dictionary<string, Queue<(DateTimeOffset, decimal)>> _fillerHist = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Queue<(DateTimeOffset At, decimal? P, decimal? V, decimal? H, decimal? L, decimal? C)>> _delayed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, (TimeSpan, DateTime)> _helperCpu = new();
    private readonly Dictionary<Speaker, DateTimeOffset> _lastSoundCue = new();
    private readonly HashSet<string> _explained = new(), _gapCalled = new(StringComparer.OrdinalIgnoreCase),
        _sessionDone = new(), _userStopped = new();
    private readonly HashSet<long> _newsSeen = new();
    private readonly Queue<DateTimeOffset> _buildUpTimes = new(), _newsSaid = new();
    private readonly Queue<string> _recentIntros = new();
    private readonly Queue<(DateTimeOffset, long)> _sentHist = new();
    private readonly Queue<(DateTimeOffset, double)> _tickHist = new(), _workHist = new();
    private readonly List<(DateTimeOffset, SliderKind)> _autoSliders = new();
    private readonly List<(string Key, DateTimeOffset Until, Action Show)> _held = new(), _heldCharts = new();
    private readonly List<(DateTimeOffset, string, string, string)> _flashPending = new();
    private readonly List<(string, string, string, DateTimeOffset at, string, decimal?, List<string>?)> _recentNews = new();
    private readonly List<NewsWatch> _newsWatch = new();
    private readonly List<string> _lineJson = new();

    /// <summary>One watched ticker's card state between frames.</summary>
    private sealed class CardState
    {
        public decimal? High, Low, AnnHigh, AnnLow;
        public bool? AboveVwap;
        public HashSet<string> Chips { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Queue<(DateTimeOffset At, decimal Price)> History { get; } = new();
    }

    /// <summary>Time into the recording, for the session's files; null when no session is open.</summary>
    private TimeSpan? RecNow => _session is { } s ? DateTimeOffset.Now - s.Started : null;

    // ── start and stop ────────────────────────────────────────────────────

    /// <summary>Starts the show with these settings; the reason when it can't.</summary>
    private Task<string?> StartAsync(CommentarySettings s, bool announce, bool record) => StartAsync(s, announce, record, "", false);

    /// <summary>
    /// Starts the show: the overlay server, the session folder (with recording in OBS when asked
    /// and OBS is set up), the voice queue and the one-second tick. Returns the reason when it
    /// can't start.
    /// </summary>
    public async Task<string?> StartAsync(CommentarySettings s, bool announce, bool record, string suffix, bool stream)
    {
        if (Running) return null;
        _s = s;
        if (_server == null)
        {
            var server = new OverlayServer(s.OverlayPort, s.AccessCode, Snapshot) { AvatarFolder = AvatarFolder, MusicFolder = MusicFolder };
            if (server.Start() is { } error) { server.Dispose(); return "The overlay server couldn't start on port " + s.OverlayPort + ": " + error; }
            _server = server;
        }
        _cts = new CancellationTokenSource();
        lock (_sessionLock)
            _session = new ShowSession(Path.Combine(CommentarySettings.FolderFor(_dataRoot),
                DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", Inv) + (_demo ? "_test" : suffix)));
        StartStats();
        _work = Channel.CreateUnbounded<Func<CancellationToken, Task>>(new UnboundedChannelOptions { SingleReader = true });
        _ = RunWorkAsync(_work.Reader, _cts.Token);
        _primed = false;
        _local.Restart();
        ClearOverlayState();
        ResetInsights();
        ResetCharts();
        LoadFiller();
        // The lines take the viewer's own wording from phrases.json, as it stands at the start.
        PhraseBook.Current = PhraseBook.Load(_dataRoot);
        WarmOllama();
        await ShowLayoutFirstAsync();
        if (s.ObsControlRecording || s.ObsSync) await ConnectObsAsync(record, stream);
        _tick = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Tick();
        _tick.Start();
        KeepAwake(true);
        Note(announce ? "Commentary on." : "Started.");
        PlayChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// Stops the show: lets the voice finish for up to <paramref name="drain"/>, stops OBS
    /// recording the hub started, saves the session's numbers and clears the stage.
    /// </summary>
    private async Task StopAsync(TimeSpan? drain = null)
    {
        if (!Running) return;
        _tick?.Stop();
        _tick = null;
        var until = DateTimeOffset.Now + (drain ?? TimeSpan.Zero);
        while (DateTimeOffset.Now < until && ((_work?.Reader.Count ?? 0) > 0 || Volatile.Read(ref _jobRunning) == 1))
            await Task.Delay(250);
        _work?.Writer.TryComplete();
        _work = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        try { Volatile.Read(ref _playing)?.Stop(); } catch (InvalidOperationException) { }
        if (_obs is { Connected: true } && _obsRecording && _s.ObsControlRecording) await _obs.RequestAsync("StopRecord");
        lock (_sessionLock) { SaveStats(true); _session = null; }
        _stats = null;
        _director.Clear();
        ClearStage();
        // The commentary layout the start put up comes down with the show.
        if (_layoutByUs) { _layoutByUs = false; await ApplyCommentaryLayout(_s, false); }
        _demo = _playDemo = false;
        _board = _source;
        _demoBoard = null;
        KeepAwake(false);
        Note("Stopped.");
        PlayChanged?.Invoke();
    }

    /// <summary>Stops at once, without waiting for the voice.</summary>
    public void Stop() => _ = StopAsync();

    /// <summary>Connects to OBS and starts recording or streaming when asked and allowed.</summary>
    private async Task ConnectObsAsync(bool record, bool stream)
    {
        // A client's socket connects only once, so a link that failed or closed gets a fresh client.
        if (_obs is { Connected: false }) { _obs.Dispose(); _obs = null; }
        if (_obs == null)
        {
            _obs = new ObsClient();
            _obs.RecordState += (on, paused) => { _obsRecording = on; _obsPaused = paused; _everRecorded |= on; };
            _obs.StreamState += on => { _obsStreaming = on; if (on && _session != null) _session.Streamed = true; };
            _obs.FileChanged += path => Note("OBS saved the recording: " + path);
            _obs.Disconnected += reason => Note("OBS: " + reason);
        }
        if (!_obs.Connected && await _obs.ConnectAsync(_s.ObsHost, _s.ObsPort, SecretProtector.Unprotect(_s.ObsPasswordEncrypted)) is { } error)
        {
            Note("OBS: " + error);
            return;
        }
        if (record && _s.ObsControlRecording && await _obs.RequestAsync("StartRecord") is { } recErr) Note("OBS recording: " + recErr);
        if (stream && StreamingConsent.TodayChoice == "stream" && await _obs.RequestAsync("StartStream") is { } streamErr) Note("OBS stream: " + streamErr);
    }

    /// <summary>
    /// One pass of the conductor: the board's cubes, cards, hits and build-ups, the announcements
    /// and recaps, the stage and the insight layers, then the next lines to the voice.
    /// </summary>
    private void Tick()
    {
        if (!Running) return;
        var watch = Stopwatch.StartNew();
        var now = DateTimeOffset.Now;
        var et = SessionSlicePlan.EasternNow();
        var rec = RecNow;
        try
        {
            PollCubes(now, rec);
            PollCards(now, rec);
            PollHits(now, rec);
            Anticipate(now, rec);
            Recaps(now, rec);
            ScheduleAnnouncement(now, et);
            PollOverlay(now);
            PollInsights(now, rec);
            ReleaseOverdue(now);
            // A mute silences the audio only (see PullAudioAsync); the lines still go on screen.
            Pump(now, rec, et);
            // The first pass only records what the board already shows; changes count from the next.
            _primed = true;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or KeyNotFoundException or IOException)
        {
            Note("Tick skipped: " + e.Message);
        }
        RecordTick(now, watch.Elapsed.TotalMilliseconds);
    }

    // ── the voice queue ───────────────────────────────────────────────────

    private Channel<Func<CancellationToken, Task>>? _work;
    private readonly Func<CommentLine, Task<byte[]?>>? _audioPull;
    private readonly Func<Speaker, string, Task<Delivery>> _dispatch;
    private System.Media.SoundPlayer? _playing;
    private byte[]? _pulled;

    /// <summary>How a line goes out: the player's tag, the avatar's transition and the playback.</summary>
    private sealed record Delivery(string Tag, int TransitionMs, Func<CancellationToken, Task> Play);

    /// <summary>Runs the queued line jobs one at a time until the show stops.</summary>
    private async Task RunWorkAsync(ChannelReader<Func<CancellationToken, Task>> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var job in reader.ReadAllAsync(ct))
            {
                var watch = Stopwatch.StartNew();
                Volatile.Write(ref _jobRunning, 1);
                try { await job(ct); }
                catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException or TimeoutException)
                { Note("Voice: " + e.Message); }
                finally { Volatile.Write(ref _jobRunning, 0); }
                RecordWork(watch.Elapsed.TotalMilliseconds);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Makes the line's audio with its speaker's voice (null with the voice off or muted), then
    /// lets the line's held visuals go up and tells the Play-by-Play player.
    /// </summary>
    private async Task<byte[]?> PullAudioAsync(CommentLine line)
    {
        _pulled = null;
        byte[]? wav = null;
        if (_s.VoiceOn && !VoiceMutedNow() && !string.IsNullOrWhiteSpace(line.Spoken))
        {
            string? error;
            (wav, error) = await SpeakLineAsync(VoiceFor(line.Speaker), line.Speaker, line.Spoken, _cts?.Token ?? CancellationToken.None);
            if (error != null) Note("Voice: " + error);
        }
        // The line is about to start: its held cards and charts go up, and the player hears of it.
        ReleaseWhenSpoken(line.Event, DateTimeOffset.Now);
        RaisePlayCue(line, ShownName(line.Speaker), wav);
        return _pulled = wav;
    }

    /// <summary>
    /// The delivery of the audio just made, holding the queue until it ends: a studio show's voices
    /// play in the overlay's pages (OBS hears them there) while an audio page is connected and they
    /// aren't set to play through the speakers; otherwise, and always for Play-by-Play, through
    /// the speakers.
    /// </summary>
    private Task<Delivery> DispatchAsync(Speaker who, string tag)
    {
        var wav = _pulled;
        if (wav != null && _s.SingleVoice == null && !_s.PlayThroughSpeakers && _server is { } server
            && server.ClientViews.Any(v => v.StartsWith("voice ", StringComparison.Ordinal)))
            return Task.FromResult(new Delivery(tag, 250, ct => PlayOnPagesAsync(server, who, wav, ct)));
        return Task.FromResult(new Delivery(tag, 250, ct => wav == null ? Task.CompletedTask : PlayWavAsync(wav, ct)));
    }

    /// <summary>Hands one WAV to the overlay's audio pages as a clip and waits while it plays.</summary>
    private async Task PlayOnPagesAsync(OverlayServer server, Speaker who, byte[] wav, CancellationToken ct)
    {
        var length = WavPcm.Duration(wav);
        lock (_audioLock) _audioUntil = DateTimeOffset.Now + length;
        server.Broadcast(JsonSerializer.Serialize(new { type = "audio", who = VoiceKey(who), url = server.AddClip(wav) }, Json));
        try { await Task.Delay(length, ct); } catch (OperationCanceledException) { }
    }

    /// <summary>Plays one WAV to the end (or until the show stops).</summary>
    private async Task PlayWavAsync(byte[] wav, CancellationToken ct)
    {
        var length = WavPcm.Duration(wav);
        lock (_audioLock) _audioUntil = DateTimeOffset.Now + length;
        await Task.Run(() =>
        {
            using var ms = new MemoryStream(wav);
            using var player = new System.Media.SoundPlayer(ms);
            Volatile.Write(ref _playing, player);
            using var stop = ct.Register(player.Stop);
            try { player.PlaySync(); }
            catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException) { }
            finally { Volatile.Write(ref _playing, null); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Says a line with a voice: the speech engines make it, and with "Recorded sounds" the
    /// voice's recorded laugh or sigh is spliced in where the line has its cue.
    /// </summary>
    private async Task<(byte[]? Wav, string? Error)> SpeakLineAsync(CommentaryVoice voice, Speaker who, string text, CancellationToken ct)
    {
        // The other host's chuckle (a line of the cue alone) comes from their sounds folder whatever their card says.
        if (voice.Emotion != EmotionMode.RecordedSounds && text.Trim() != "[chuckles]") return await _speech.SpeakAsync(voice, text, ct);
        var key = VoiceKey(who);
        var match = System.Text.RegularExpressions.Regex.Match(Emotion.Normalize(text), @"\[(laughs|chuckles|sighs|gasps)\]");
        var files = match.Success ? Sounds.Files(key, match.Groups[1].Value) : [];
        if (files.Count == 0) return await _speech.SpeakAsync(voice.WithEmotion(EmotionMode.Human), text, ct);
        lock (_lastSoundCue)
        {
            if (_lastSoundCue.TryGetValue(who, out var last) && (DateTimeOffset.Now - last).TotalSeconds < _s.SoundCueMinSeconds)
                files = [];
            else _lastSoundCue[who] = DateTimeOffset.Now;
        }
        if (files.Count == 0) return await _speech.SpeakAsync(voice.WithEmotion(EmotionMode.Human), text, ct);
        var plain = Emotion.Normalize(text);
        var before = plain[..match.Index].Trim();
        var after = plain[(match.Index + match.Length)..].Trim();
        var parts = new List<byte[]>();
        string? error = null;
        if (before.Length > 0) { var (w, e) = await _speech.SpeakAsync(voice, Emotion.Strip(before), ct); if (w != null) parts.Add(w); error ??= e; }
        try { parts.Add(await File.ReadAllBytesAsync(files[_rng.Next(files.Count)], ct)); }
        catch (IOException e) { error ??= e.Message; }
        if (after.Length > 0) { var (w, e) = await _speech.SpeakAsync(voice, Emotion.Strip(after), ct); if (w != null) parts.Add(w); error ??= e; }
        return (JoinWav(parts), error);
    }

    /// <summary>The voice a speaker speaks with: the avatar pack's own voice when it has one.</summary>
    private CommentaryVoice VoiceFor(Speaker who)
    {
        var voice = who == Speaker.Max ? _s.Max : _s.Riley;
        var pack = who == Speaker.Max ? _s.AvatarPackMax : _s.AvatarPackRiley;
        return pack.Length > 0 && _s.PackVoices.TryGetValue(pack + "|" + VoiceKey(who), out var pv) && pv.OwnVoice ? pv.Voice : voice;
    }

    /// <summary>The name shown and said for a host: the voice card's own, else the default.</summary>
    public string ShownName(Speaker who)
    {
        var v = who == Speaker.Max ? _s.Max : _s.Riley;
        return string.IsNullOrWhiteSpace(v.ShownName) ? PresenterNames.Default(who) : v.ShownName.Trim();
    }

    /// <summary>Writes a spoken line to the session's transcript, with its audio when there is some.</summary>
    private void CaptureLine(CommentLine line, CommentaryVoice voice, byte[]? audio)
    {
        lock (_sessionLock) _session?.Capture(line, voice.ShownName, audio);
    }

    // ── events and small helpers ──────────────────────────────────────────

    /// <summary>Hands an event to the director, and to the session log.</summary>
    private void Emit(CommentEvent e)
    {
        lock (_sessionLock) _session?.LogEvent(e);
        _director.Add(e);
        MaybeExplain(e);
    }

    /// <summary>A line for the Control Room's log.</summary>
    private void Note(string text)
    {
        var line = DateTimeOffset.Now.ToString("HH:mm:ss", Inv) + "  " + text;
        if (_ui.CheckAccess()) Logged?.Invoke(line);
        else _ui.InvokeAsync(() => Logged?.Invoke(line));
    }

    /// <summary>True at most once per <paramref name="span"/> for a key.</summary>
    private bool Debounced(string key, DateTimeOffset now, TimeSpan span)
    {
        if (_debounce.TryGetValue(key, out var last) && now - last < span) return false;
        _debounce[key] = now;
        return true;
    }

    /// <summary>True when nothing has been said or queued for at least <paramref name="seconds"/>.</summary>
    private bool QuietFor(DateTimeOffset now, double seconds)
    {
        DateTimeOffset audioUntil;
        lock (_audioLock) audioUntil = _audioUntil;
        return _director.Queued == 0 && (_work?.Reader.Count ?? 0) == 0 && (now - audioUntil).TotalSeconds >= seconds;
    }

    /// <summary>True when a planned announcement or the session's wrap-up is under two minutes away.</summary>
    private bool PlannedSoon(DateTimeOffset now)
        => _annPlan?.Any(x => x.At > now && (x.At - now).TotalMinutes < 2) == true
           || (_active is { } p && !_wrapStarted && p.WrapUpAt - SessionSlicePlan.EasternNow() < TimeSpan.FromMinutes(2));

    /// <summary>The watch-list row for a ticker; null when it isn't watched.</summary>
    private CommentaryTicker? Watch(string ticker) => _s.PriorityFor(ticker);

    /// <summary>A price as the overlay shows it: null while prices are hidden.</summary>
    private decimal? P(decimal? price) => _s.NoNumbers ? null : price;

    /// <summary>The ticker as written on screen.</summary>
    private string TickerLabel(string ticker) => Shown(ticker);

    /// <summary>The ticker as said: its name when the watch list has one.</summary>
    private string SayTicker(string ticker) => SayName(ticker);

    /// <summary>The ticker as Play-by-Play says it.</summary>
    private string SpokenTicker(string ticker) => SayName(ticker);

    /// <summary>"up 2.4 percent on the day" for a card's day change.</summary>
    private string DayChange(string ticker, CommentaryFacts f, decimal change, bool shown)
        => (shown ? TickerLabel(ticker) + " " : "") + (change >= 0 ? "up " : "down ") + Speak.Pct(Math.Abs(change)) + " on the day";

    /// <summary>The overlay chart's bar index for a minute bar's index in the day; null when the chart lacks it.</summary>
    private static int? IndexOfTime(IReadOnlyList<CommentaryChartBar> today, int index)
        => index >= 0 && index < today.Count ? index : null;

    /// <summary>A made-up event on an arc, for the Test button.</summary>
    private static CommentEvent TestEvent(string ticker, CommentArc arc, CommentKind kind, decimal price, string? detail) => new()
    {
        Kind = kind, Ticker = ticker, At = DateTimeOffset.Now, Name = arc.Name, Glyph = arc.Glyph, ArcId = arc.ArcId, Up = arc.Up,
        Price = price, Entry = arc.Entry, Target = arc.Target, Fail = arc.Fail, Elapsed = DateTimeOffset.Now - arc.Start,
        Window = arc.Deadline - arc.Start, Detail = detail,
    };

    /// <summary>A chart now when the stage is free, else queued behind the one showing.</summary>
    private void ShowOrQueue(string ticker, string badge, CommentArc? arc, bool important)
    {
        if (ShowChart(ticker, badge, arc, important) == null) return;
        _heldCharts.Add((ticker, DateTimeOffset.Now.AddSeconds(90), () => ShowChart(ticker, badge, arc, important, force: true)));
    }

    /// <summary>Shows charts that were waiting for the stage, oldest first, once it is free.</summary>
    private void PumpCharts(DateTimeOffset now, TimeSpan? rec)
    {
        _heldCharts.RemoveAll(h => h.Until < now);
        if (_heldCharts.Count == 0 || now < _chartUntil) return;
        var next = _heldCharts[0];
        _heldCharts.RemoveAt(0);
        next.Show();
    }

    /// <summary>Forgets every chart shown or waiting, and the stage's spotlight.</summary>
    private void ResetCharts()
    {
        _heldCharts.Clear();
        _spot = null;
        _lastChart = _chartUntil = DateTimeOffset.MinValue;
    }

    /// <summary>A run on a board ticker that isn't watched: only its result is called, and its cube hit is remembered.</summary>
    private void BoardRun(ConvergenceRun run, ConvergenceCube cube, DateTimeOffset now, TimeSpan? rec)
    {
        var key = "board|" + run.Ticker.ToUpperInvariant() + "|" + run.CubeId + "|" + (run.L1At?.UtcTicks.ToString(Inv) ?? "-");
        var known = _runState.TryGetValue(key, out var before);
        _runState[key] = (run.Phase, run.Status);
        if (!known || before.Status == run.Status || !_primed) return;
        if (run.Status is not (ConvergenceStatus.Hit or ConvergenceStatus.Miss)) return;
        var kind = run.Status == ConvergenceStatus.Hit ? CommentKind.CubeHit : CommentKind.CubeMiss;
        var label = (kind == CommentKind.CubeHit ? "HIT " : "MISS ") + Speak.ShowPct(run.MovePct);
        RememberCubeHit(run.Ticker, cube, label, null, run.MovePct);
        Emit(new CommentEvent { Kind = kind, Ticker = run.Ticker, At = now, Rec = rec, Name = cube.Name, Glyph = cube.Glyph,
            ArcId = key, Up = cube.Direction != ConvergenceDirection.Down, Price = run.LastPrice, MovePct = run.MovePct });
    }

    /// <summary>A cube's result, kept for the recap and the hits slide.</summary>
    private void RememberCubeHit(string ticker, ConvergenceCube cube, string label, CommentArc? arc, decimal? movePct)
    {
        if (arc != null) _closedArcs[arc.ArcId] = arc;
        while (_closedArcs.Count > 40) _closedArcs.Remove(_closedArcs.Keys.First());
        lock (_sessionLock) _session?.LogEvent(new CommentEvent { Kind = CommentKind.Outcome, Ticker = ticker, At = DateTimeOffset.Now,
            Name = cube.Name, Glyph = cube.Glyph, Detail = label, MovePct = movePct, ArcId = arc?.ArcId ?? "" });
    }

    /// <summary>Company news CEOs posted, found in the latest headlines.</summary>
    private void ScanCeoNews(CommentarySettings s, IReadOnlyList<NewsItem> items)
    {
        if (!s.CeoNewsAuto) return;
        var people = CeoPerson.Parse(s.CeoNewsPeople).Concat(CeoNews.Known).ToList();
        var tickers = new HashSet<string>(s.Tickers.Select(t => t.Ticker).Concat(_source.CommentaryBoardTickers()), StringComparer.OrdinalIgnoreCase);
        var book = CeoPostBook.Load(_dataRoot);
        var found = CeoNews.AddTo(book, items, people, tickers, (t, _) => _board.CommentaryCard(t)?.Price, DateTimeOffset.Now);
        if (found > 0) book.Save(_dataRoot);
        if (found > 0) CeoNewsStatus = $"CEO news: {found} new post{(found == 1 ? "" : "s")} found at {DateTimeOffset.Now.ToString("h:mm tt", Inv)}.";
    }

    /// <summary>The Control Room's Test button: a short made-up arc on the first ticker, into the running show.</summary>
    public Task TestAsync() => TestScenarioBullishArcAsync();

    /// <summary>Asks X about one handle (the first followed account by default) with the saved token.</summary>
    public async Task<(bool Ok, string Text)> TestXAsync(CommentarySettings s, string? handle = null)
    {
        var bearer = SecretProtector.Unprotect(s.XBearerEncrypted);
        if (string.IsNullOrWhiteSpace(bearer)) return (false, "Paste your X bearer token first.");
        handle ??= s.XAccounts.Split('\n').Select(l => l.Split(',')[0].Trim().TrimStart('@')).FirstOrDefault(h => h.Length > 0) ?? "";
        if (handle.Length == 0) return (false, "List an account to follow first.");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try { return await new XPostsClient(XHttp, bearer).TestAsync(handle, cts.Token); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { return (false, "X: " + e.Message); }
    }

    /// <summary>The last CEO-news scan's outcome, for the Control Room.</summary>
    public string? CeoNewsStatus { get; private set; }

    /// <summary>Joins WAV clips of one rate into one (16-bit mono); the first clip when they can't be read.</summary>
    private static byte[]? JoinWav(List<byte[]> parts)
    {
        var read = parts.Select(WavPcm.Read).ToList();
        if (read.Count == 0 || read.Any(r => r == null) || read.Select(r => r!.Value.Rate).Distinct().Count() != 1) return parts.FirstOrDefault();
        var samples = read.SelectMany(r => r!.Value.Samples).ToArray();
        int rate = read[0]!.Value.Rate;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var x in samples) w.Write(x);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The slides of one kind (see <see cref="Slides"/>).</summary>
    private Task<List<object>> BuildSlidesAsync(SliderKind kind, string? ticker = null) => Slides(kind, ticker);

    /// <summary>Plays built slides with their title, intro line and (without music) length.</summary>
    private Task<string?> PlaySlidesAsync(SliderKind kind, string title, List<object> slides, bool intro, double? fixedSeconds = null)
        => ShowSliderAsync(kind, slides, fixedSeconds, intro, title);

    /// <summary>
    /// The spoken context for a ticker: where it trades against VWAP and the day's range, and
    /// (with <paramref name="full"/>) its day change.
    /// </summary>
    private List<string> Context(string ticker, CommentaryFacts? f, bool full)
    {
        var bits = new List<string>();
        if (f?.Price is not { } p) return bits;
        if (f.Vwap is { } v && v > 0) bits.Add(p >= v ? "above VWAP" : "below VWAP");
        if (f.High is { } hi && f.Low is { } lo && hi > lo)
        {
            var at = (p - lo) / (hi - lo);
            bits.Add(at >= 0.9m ? "near the day's high" : at <= 0.1m ? "near the day's low" : "mid-range on the day");
        }
        if (full && f.ChangePct is { } c) bits.Add(DayChange(ticker, f, c, false));
        return bits;
    }

    /// <summary>
    /// The watched tickers' setup hits: the first sighting only records each row (an active one
    /// gets its card pinned quietly); after that a new row is called with its card, and a row's
    /// result (hit, miss or expired) is called and its card closed.
    /// </summary>
    private void PollHits(DateTimeOffset now, TimeSpan? rec)
    {
        foreach (var h in _board.CommentaryHits())
        {
            if (h.PreStart) continue;
            if (Watch(h.Ticker) is null)
            {
                if (_s.FillerFor(h.Ticker) is { } fw) FillerRow(h, fw, now, rec);
                continue;
            }
            var known = _hitState.TryGetValue(h.RowId, out var before);
            _hitState[h.RowId] = h.Status;
            if (known && before == h.Status) continue;
            var up = h.Direction != SetupDirection.Short;
            var entry = h.TriggerPrice ?? 0m;
            if (h.Status == SetupStatus.Active)
            {
                var arc = new CommentArc { ArcId = h.RowId, Ticker = h.Ticker, Name = h.SetupName, Glyph = h.Glyph ?? "", Up = up,
                    Entry = entry, Target = (up ? h.TargetAbove : h.TargetBelow) ?? entry, Fail = h.FailPrice ?? entry,
                    Start = h.TriggeredAt, Deadline = h.Deadline };
                _arcs[h.RowId] = arc;
                NewSetupCard(arc, h);
                SendCard(arc, "pin", "PIN", h.CurrentPrice ?? entry);
                if (!_primed) continue;
                Emit(new CommentEvent { Kind = CommentKind.SetupArmed, Ticker = h.Ticker, At = now, Rec = rec, Name = h.SetupName,
                    Glyph = h.Glyph ?? "", ArcId = h.RowId, Up = up, Price = entry, Entry = entry, Target = arc.Target, Fail = arc.Fail,
                    MovePct = entry == 0 ? null : (arc.Target - entry) / entry * 100,   // the move it looks for
                    Window = arc.Deadline - arc.Start, Context = Context(h.Ticker, _board.CommentaryCard(h.Ticker), true) });
                continue;
            }
            _arcs.Remove(h.RowId, out var done);
            KeepClosedArc(h.RowId, done);
            if (!known || !_primed) continue;
            var kind = h.Status == SetupStatus.Hit ? CommentKind.Hit : h.Status == SetupStatus.Miss ? CommentKind.Miss : CommentKind.SetupExpired;
            var label = (kind == CommentKind.Hit ? "HIT " : kind == CommentKind.Miss ? "MISS " : "EXPIRED ") + Speak.ShowPct(h.RealizedPct ?? 0);
            if (done != null) SendCard(done, kind == CommentKind.Hit ? "hit" : kind == CommentKind.Miss ? "miss" : "expired", label,
                h.CurrentPrice, CloseAt(now));
            Emit(new CommentEvent { Kind = kind, Ticker = h.Ticker, At = now, Rec = rec, Name = h.SetupName, Glyph = h.Glyph ?? "",
                ArcId = h.RowId, Up = up, Price = h.CurrentPrice, Entry = entry, Target = done?.Target, Fail = done?.Fail,
                MovePct = h.RealizedPct, Elapsed = (h.ResolvedAt ?? now) - h.TriggeredAt });
        }
    }

    /// <summary>How many overlay pages are connected; null while the server isn't started.</summary>
    public int? OverlayClients => _server?.Clients;

    /// <summary>Arms the schedule again with the settings as they are now (after a change).</summary>
    public void ResetSchedule()
    {
        DisarmSchedule();
        ArmSchedule();
    }

    /// <summary>The hosts' shown names changed: the overlay gets the new names at once.</summary>
    public void ApplyNames()
    {
        SyncIdleSettings();
        _server?.Broadcast(ConfigJson());
        _server?.Broadcast(AvatarsJson());
    }

    /// <summary>The Announcements tab's "Hear it": speaks the announcement (with an intro when asked) through the speakers now.</summary>
    public async Task HearAnnouncementAsync(string text, bool useIntro)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        SyncIdleSettings();
        var said = (useIntro && _s.AnnounceUseIntros ? Announcements.Intro(_s, _rng, _recentIntros) + " " : "") + text.Trim();
        var (wav, error) = await SpeakLineAsync(VoiceFor(Speaker.Max), Speaker.Max, Pronounce.Spoken(said, _s.Pronunciations), CancellationToken.None);
        if (error != null) Note("Announcement preview: " + error);
        if (wav != null) await PlayWavAsync(wav, CancellationToken.None);
    }

    /// <summary>The CEO-news button: the last three days' news for the watch list and board, scanned for CEO posts now.</summary>
    public async Task<string> ScanCeoNewsNowAsync(CommentarySettings s)
    {
        var symbols = s.Tickers.Select(t => t.Ticker.Trim().ToUpperInvariant()).Where(t => t.Length > 0)
            .Concat(_source.CommentaryBoardTickers()).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        if (symbols.Count == 0) return CeoNewsStatus = "CEO news: no tickers on the watch list or board.";
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        try
        {
            var (items, error) = await _source.CommentaryNewsAsync(symbols, DateTimeOffset.UtcNow.AddDays(-3), cts.Token);
            if (error != null) return CeoNewsStatus = "CEO news: " + error;
            CeoNewsStatus = null;
            ScanCeoNews(s, items);
            return CeoNewsStatus ??= $"CEO news: nothing new in {items.Count} headlines.";
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { return CeoNewsStatus = "CEO news: " + e.Message; }
    }

    // ── Play-by-Play controls ─────────────────────────────────────────────

    /// <summary>The dashboard's ▶ Start: Play-by-Play with the saved settings; a refusal goes to the log.</summary>
    public void PlayStart() => _ = PlayStartAsync();

    private async Task PlayStartAsync()
    {
        if (await StartPlayByPlayAsync(ScheduleSettings()) is { } error) Note("Play-by-Play: " + error);
    }

    /// <summary>The dashboard's ■ Stop, with the reason for the log.</summary>
    public void PlayStop(string reason)
    {
        Note("Play-by-Play stopped: " + reason + ".");
        _ = StopAsync();
    }

    /// <summary>Mutes the voice for a while (the board still runs).</summary>
    public void PlayMute(TimeSpan span) => MuteAndNotify(span);

    /// <summary>Ends a mute at once.</summary>
    public void PlayUnmute() => MuteAndNotify(TimeSpan.Zero);

    /// <summary>The menu's demo: made-up prices, the same voice.</summary>
    public void PlayDemoStart() => _ = PlayDemoStartAsync();

    private async Task PlayDemoStartAsync()
    {
        if (await PlayDemoAsync(ScheduleSettings()) is { } error) Note("Play-by-Play demo: " + error);
    }

    /// <summary>Ends the demo.</summary>
    public void PlayDemoStop() => StopPlayDemo();

    // ── avatars ───────────────────────────────────────────────────────────

    private readonly Dictionary<string, AvatarCatalog> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastTalk;
    private bool _idleSent;

    /// <summary>The avatars folder.</summary>
    public string AvatarFolder => AvatarSets.FolderFor(_dataRoot);
    /// <summary>The recorded videos folder.</summary>
    public string VideosFolder => Path.Combine(CommentarySettings.FolderFor(_dataRoot), "videos");
    /// <summary>The named avatar sets (subfolders of the avatars folder).</summary>
    public IReadOnlyList<string> AvatarPackNames => AvatarPacks.Names(AvatarFolder);

    /// <summary>What a set's folder holds ("" is the main folder); null when it doesn't exist.</summary>
    public AvatarCatalog? AvatarPackCatalog(string pack)
    {
        var folder = pack.Length == 0 ? AvatarFolder : Path.Combine(AvatarFolder, pack);
        if (!Directory.Exists(folder)) return null;
        if (!_catalogs.TryGetValue(pack, out var cat)) _catalogs[pack] = cat = AvatarSets.CheckFolder(folder);
        return cat;
    }

    /// <summary>Reads the avatar folders again and sends the new pictures to the overlay.</summary>
    public void ReloadAvatars()
    {
        _catalogs.Clear();
        _server?.Broadcast(AvatarsJson());
        AvatarsChanged?.Invoke();
    }

    /// <summary>Which host's picture talks for a line ("max" or "riley", as the avatar views name them) and its talk clip, else the open-mouth picture.</summary>
    private (string Avatar, string Talk) AvatarForLine(CommentLine line)
    {
        _lastTalk = DateTimeOffset.Now;
        _idleSent = false;
        var set = SetFor(line.Speaker);
        return (VoiceKey(line.Speaker), set.Set is { } s ? s.Videos?.Talk.FirstOrDefault() ?? s.Open : "");
    }

    private (string Pack, AvatarSet? Set) SetFor(Speaker who)
    {
        var pack = (who == Speaker.Max ? _active?.Session.AvatarPackMax : _active?.Session.AvatarPackRiley) is { Length: > 0 } p ? p
            : who == Speaker.Max ? _s.AvatarPackMax : _s.AvatarPackRiley;
        var sets = AvatarPackCatalog(pack)?.Sets.GetValueOrDefault(VoiceKey(who));
        return (pack, sets is { Count: > 0 } ? sets[0] : null);
    }

    /// <summary>Both hosts' pictures for the overlay.</summary>
    private string AvatarsJson()
    {
        object Host(Speaker who)
        {
            var (pack, set) = SetFor(who);
            return new { name = ShownName(who), pack, open = set?.Open, closed = set?.Closed, blink = set?.Blink,
                idle = set?.Videos?.Idle, talk = set?.Videos?.Talk, listen = set?.Videos?.Listen };
        }
        return JsonSerializer.Serialize(new { type = "avatars", max = Host(Speaker.Max), riley = Host(Speaker.Riley) }, Json);
    }

    /// <summary>After 20 quiet seconds the avatars go back to idle, once.</summary>
    private void AvatarIdle(DateTimeOffset now)
    {
        if (_idleSent || (now - _lastTalk).TotalSeconds < 20) return;
        _idleSent = true;
        _server?.Broadcast("{\"type\":\"avatar\",\"state\":\"idle\"}");
    }

    /// <summary>The test walks through the hosts' sets, one step every 30 seconds.</summary>
    private void DemoAvatars(int step)
    {
        foreach (var who in new[] { Speaker.Max, Speaker.Riley })
        {
            var sets = AvatarPackCatalog(who == Speaker.Max ? _s.AvatarPackMax : _s.AvatarPackRiley)?.Sets.GetValueOrDefault(VoiceKey(who));
            if (sets is not { Count: > 1 }) continue;
            var set = sets[step % sets.Count];
            _server?.Broadcast(JsonSerializer.Serialize(new { type = "avatar", who = VoiceKey(who), open = set.Open, closed = set.Closed }, Json));
        }
    }

    // ── the session folder ────────────────────────────────────────────────

    /// <summary>
    /// One show's folder (yyyyMMdd_HHmmss with the session's slug, as the Report tab reads it):
    /// events.csv (every event), transcript.txt (every line said) and the lines' audio, numbered;
    /// session.json holds the numbers.
    /// </summary>
    private sealed class ShowSession
    {
        public ShowSession(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            Append("events.csv", "rec,date,time,ticker,type,what,price,move,kind");
        }

        public string Folder { get; }
        public DateTimeOffset Started { get; } = DateTimeOffset.Now;
        /// <summary>The scheduled session's title; empty for a manual run.</summary>
        public string SessionName { get; set; } = "";
        public bool Streamed { get; set; }
        /// <summary>Recording parts so far (OBS starts a new file per part).</summary>
        public int Part { get; set; } = 1;
        public int Lines { get; private set; }

        /// <summary>One events.csv row: the report counts rows by their type column.</summary>
        public void LogEvent(CommentEvent e)
        {
            var type = e.Kind switch
            {
                CommentKind.BuildUp => "BuildUp",
                CommentKind.SetupArmed or CommentKind.Pin => "SetupPin",
                CommentKind.Hit => "SetupHit",
                CommentKind.Miss => "SetupMiss",
                CommentKind.SetupExpired => "SetupExp",
                CommentKind.CubeBuild => "CubeStart",
                CommentKind.CubeComplete => "CubeComplete",
                CommentKind.CubeHit => "CubeHit",
                CommentKind.CubeMiss => "CubeMiss",
                CommentKind.FailedBreakout or CommentKind.FailedBreakdown => "Trap",
                CommentKind.Slider or CommentKind.ChartShown => "Recap",
                // The engine's own name: ToString may pick one of the App's aliases.
                _ => EnumNames.Name(e.Kind),
            };
            var at = e.At.ToLocalTime();
            string Q(string? x) => "\"" + (x ?? "").Replace("\"", "\"\"") + "\"";
            Append("events.csv", string.Join(",", e.Rec?.ToString(@"hh\:mm\:ss", Inv) ?? "", at.ToString("yyyy-MM-dd", Inv),
                at.ToString("HH:mm:ss", Inv), Q(e.Ticker), type, Q(e.Detail ?? e.Name), e.Price?.ToString(Inv) ?? "",
                e.MovePct?.ToString(Inv) ?? "", EnumNames.Name(e.Kind)));
        }

        public void Capture(CommentLine line, string voice, byte[]? audio)
        {
            Lines++;
            var at = DateTimeOffset.Now - Started;
            Append("transcript.txt", $"[{at:hh\\:mm\\:ss}] {voice}: {line.Display}");
            if (audio == null) return;
            try { File.WriteAllBytes(Path.Combine(Folder, $"line_{Lines:0000}.wav"), audio); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        private void Append(string file, string text)
        {
            try { File.AppendAllText(Path.Combine(Folder, file), text + Environment.NewLine); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
