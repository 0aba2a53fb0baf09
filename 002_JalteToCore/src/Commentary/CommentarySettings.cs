using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Commentary;

/// <summary>Saved once, used every time — data/commentary/settings.json.</summary>
public sealed class CommentarySettings
{
    public int CardCloseSeconds { get; set; } = 8;
    public double CardScale { get; set; } = 1.0;
    public int CardWidth { get; set; } = 400;
    public int LateLineSeconds { get; set; } = 30;
    public CommentarySchedule Schedule { get; set; } = new();
    public bool ChartsOn { get; set; } = true;
    public int ChartWidth { get; set; } = 640;
    public int ChartHeight { get; set; } = 360;
    public int ChartSeconds { get; set; } = 15;
    public int ChartCooldownSeconds { get; set; } = 120;

    /// <summary>
    /// This is runtime only and is never saved, so each load starts with all eight priority rows.
    /// </summary>
    [JsonIgnore] public int? PriorityRows { get; set; }
    /// <summary>
    /// Null means all MaxPriority rows are priority; any value is clamped to 0..8, so a negative
    /// count gives no priority rows and everything becomes a filler.
    /// </summary>
    private int PriorityCount => Math.Clamp(PriorityRows ?? MaxPriority, 0, MaxPriority);
    /// <summary>The rows the board shows in full colour. Talk reads these rows.</summary>
    [JsonIgnore] public IEnumerable<CommentaryTicker> Priority => Tickers.Take(PriorityCount);
    /// <summary>
    /// Priority and Fillers split Tickers at the same index, so a ticker is in exactly one of them;
    /// reordering Tickers moves rows across the split.
    /// </summary>
    [JsonIgnore] public IEnumerable<CommentaryTicker> Fillers => Tickers.Skip(PriorityCount);
    /// <summary>Only the priority rows are talked about — fillers ride along free.</summary>
    public CommentaryTicker? PriorityFor(string ticker) => Priority.FirstOrDefault(t =>
        string.Equals(t.Ticker, ticker, StringComparison.OrdinalIgnoreCase));
    public CommentaryTicker? FillerFor(string ticker) => Fillers.FirstOrDefault(t =>
        string.Equals(t.Ticker, ticker, StringComparison.OrdinalIgnoreCase));
    public const int MaxTickers = 12;
    public const int MaxPriority = 8;
    /// <summary>The overlay's ticker card slots and its spotlight slot.</summary>
    public const int OverlaySlots = 5;
    public const int SpotlightSlot = 6;
    public const int DelayMinutes = 15;

    public VoiceChannels VoiceChannels { get; set; }
    /// <summary>How the overlay and its card render — see OverlayLook.</summary>
    public OverlayLook OverlayLook { get; set; }
    public int VisualWaitSeconds { get; set; }
    public bool BoardFloatActive { get; set; }
    public ChartLayout ChartLayout { get; set; }
    public bool ChartOnMove { get; set; }
    public bool News { get; set; }
    public LineWriter Writer { get; set; }
    public bool LivePricesAllowed { get; set; }
    /// <summary>
    /// Numbers are spoken only when Prices is Auto and live prices are allowed; either one alone
    /// keeps them out.
    /// </summary>
    [JsonIgnore] public bool NoNumbers => Prices != PriceMode.Auto || !LivePricesAllowed;
    public NameMode SpokenNames { get; set; }
    public ScreenName ShownNames { get; set; }
    /// <summary>
    /// Kinds with no group always air. A Fixed group ignores the user's Air entry; otherwise a
    /// missing entry falls back to the group's default.
    /// </summary>
    public AirMode AirFor(CommentKind k)
    {
        var g = AirTime.GroupOf(k);
        if (g is null) return AirMode.Always;
        return g.Fixed
            ? g.Default
            : Air.TryGetValue(g.Key, out var m) ? m : g.Default;
    }
    public string SliderTrackFor(SliderKind kind)
        => SliderTracks.TryGetValue(kind.ToString(), out var p) ? p : "";
    public bool SliderNoMusicCommentary { get; set; }
    public bool CatchUps { get; set; } = true;
    public int CatchUpMinutes { get; set; } = 10;
    public int CatchUpEverySeconds { get; set; } = 120;
    public int CatchUpListMax { get; set; } = 4;
    public bool CatchUpBand { get; set; } = true;
    /// <summary>Priority names talk about their recorded moves — hits, misses,
    ///    cubes, pins, traps, stop-runs, gaps.</summary>
    public bool CatchUpMoves { get; set; }
    /// <summary>The bell, the flip, the AI's take — the signals people watch the
    ///    show for.</summary>
    public bool CatchUpSignals { get; set; }
    public bool AroundTheBoard { get; set; }
    public bool AroundSetups { get; set; } = true;
    public bool AroundCubes { get; set; } = true;
    public bool AroundMisses { get; set; }
    public bool Banter { get; set; } = true;
    public bool EmotionCues { get; set; } = true;

    public List<CommentaryAnnouncement> Announcements { get; set; } = new();
    public int AnnounceEveryMinutes { get; set; } = 20;
    public int AnnounceFirstAfterMinutes { get; set; } = 5;
    public bool AnnounceUseIntros { get; set; } = true;
    public List<string> AnnounceIntros { get; set; } = JalteTo.Core.Commentary.Announcements.DefaultIntros.ToList();
    public bool AnnouncementsOn { get; set; }

    /// <summary>Max or Riley — a show is one of them, not both.</summary>
    public AnnounceVoice AnnounceVoice { get; set; }
    public bool ColorEveryEvent { get; set; }
    public bool NewsBalance { get; set; } = true;
    public int NewsBalanceMinutes { get; set; } = 5;

    public int SliderRotationMinutes { get; set; } = 30;
    public NewsSliderMode NewsSlider { get; set; } = NewsSliderMode.BigStories;
    public bool NewsFlash { get; set; } = true;

    public RoundupMode Roundups { get; set; } = RoundupMode.Auto;
    public bool RoundupBand { get; set; } = true;
    public bool Exchanges { get; set; } = true;

    /// <summary>Plain-English glossary — Max taps on the words a beginner doesn't know.</summary>
    public bool PlainEnglish { get; set; } = true;
    public AudienceLevel Audience { get; set; } = AudienceLevel.Mixed;

    /// <summary>Intros and sign-offs change with the local session — ahead of it,
    ///    live, settling in, the daily report, the close, last thing overnight.</summary>
    public bool TimeOfDayStyle { get; set; } = true;
    /// <summary>Exchanges collapse the result lines it covers into one, and never
    ///    name an account.</summary>
    public bool CombineResults { get; set; } = true;
    /// <summary>"Meanwhile", "quick one", "Next up" before the hands off — the co-host
    ///    setting up the presenter. Plain exchanges only.</summary>
    public bool PhraseLeadIns { get; set; } = true;
    public bool RowChips { get; set; } = true;
    /// <summary>Label on the avatar card, e.g. "Today" — overrides the autogenerated
    ///    day+session header (empty = keep auto).</summary>
    public string SessionTitle { get; set; } = "";
    // Avatar mood rules.
    public bool AvatarMoods { get; set; } = true;
    public int AvatarHoldSeconds { get; set; } = 25;
    public int AvatarCalmAfterSeconds { get; set; } = 60;
    public int AvatarDelayMs { get; set; } = 120;
    public int AvatarThreshold { get; set; } = 3;
    public bool AvatarDimIdle { get; set; } = true;
    public bool AvatarBob { get; set; } = true;
    public bool AvatarLiveFiles { get; set; } = true;

    public bool AvatarVideos { get; set; } = true;
    public bool AvatarVideoOnly { get; set; } = true;
    public string AvatarPackMax { get; set; } = "";
    /// <summary>Intro/exit video placement: EverySession, FirstOfDay, or Off.</summary>
    public HostIntroMode HostIntros { get; set; } = HostIntroMode.EverySession;
    /// <summary>Whether disclaimer media is stitched around the show videos at intro
    ///    and exit. Off — show videos only.</summary>
    public bool HostIntroDisclaimer { get; set; } = true;
    /// <summary>Seconds of disclaimer alone before the show intro begins.</summary>
    public int HostIntroDisclaimerSeconds { get; set; } = 8;
    /// <summary>Max's intro file names, in playlist order.</summary>
    public List<string> HostIntroMax { get; set; } = new();
    /// <summary>Riley's intro file names, in playlist order.</summary>
    public List<string> HostIntroRiley { get; set; } = new();
    /// <summary>Fixed disclaimer text; empty keeps the shipped default.</summary>
    public string DisclaimerText { get; set; } = "";
    /// <summary>Per-host voice selection.</summary>
    public Dictionary<string, AvatarPackVoice> PackVoices { get; set; } = new();
    public string AvatarPackRiley { get; set; } = "";

    public List<CommentaryTicker> Tickers { get; set; } = new();
    public int RecapMinutes { get; set; } = 10;
    public int MaxLinesPerHour { get; set; } = 40;
    public int StaleSeconds { get; set; } = 10;
    public bool Callbacks { get; set; } = true;

    /// <summary>How many intros per rolling hour, at most — the config is clamped
    ///    to at least 5 so a misplaced 0 can't silence the cadence entirely.</summary>
    public int LinesPerHourCap => AirTime.Budget(Budget)?.Item1
        ?? Math.Max(5, MaxLinesPerHour);
    public TalkBudget Budget { get; set; } = TalkBudget.Normal;

    /// <summary>The old behaviour, dialled in instead of hard-coded: everything
    ///    Always, one catch-up at a time, the hard 15 minutes.</summary>
    public CommentarySettings ClassicAirTime()
    {
        // Writes an entry for every group, including Fixed ones, but AirFor ignores Air for Fixed
        // groups, so those keep their defaults.
        foreach (var g in AirTime.Groups) Air[g.Key] = AirMode.Always;
        // Custom is set so LinesPerHourCap is not replaced by a preset's number.
        Budget = TalkBudget.Custom;
        CatchUpStyle = CatchUpStyle.OneAtATime;
        // Reuses the 15-minute DelayMinutes constant as the catch-up window.
        CatchUpMinutes = DelayMinutes;
        CatchUpEverySeconds = 60;
        CatchUpMoves = true;
        CatchUpSignals = true;
        return this;
    }
    [JsonIgnore]
    public Speaker? SingleVoice { get; set; }

    public int BuildUpEveryMinutes { get; set; } = 30;
    public int BuildUpsPerHour { get; set; } = 6;
    public int BuildUpHoldSeconds { get; set; } = 30;

    public PlayByPlaySettings Play { get; set; } = new();
    public int NewsPerHour { get; set; } = 6;
    public bool PremarketTalk { get; set; } = true;
    public decimal PremarketMovePct { get; set; } = 1.0m;
    public bool FuturesTalk { get; set; } = true;
    public bool Traps { get; set; } = true;
    public bool BigPlayerTalk { get; set; } = true;
    public bool ChartOnPin { get; set; } = true;
    public bool ChartOnResult { get; set; } = true;
    public bool ChartRecordingOnly { get; set; } = true;
    public bool ChartOnCube { get; set; } = true;
    public bool ChartOnCycle { get; set; } = true;
    public bool CubeReplays { get; set; } = true;
    public bool ChartReplay { get; set; } = true;
    public bool ChartMarks { get; set; } = true;
    public bool ChartQueue { get; set; } = true;
    /// <summary>Silence, in seconds, before a queued chart replay may play.</summary>
    public int ReplayQuietSeconds { get; set; } = 45;
    public bool CycleNotes { get; set; } = true;
    public bool Explainers { get; set; } = true;
    public bool FollowUps { get; set; } = true;

    public CommentaryLayoutMode Layout { get; set; } = CommentaryLayoutMode.Sides;
    public bool LayoutAuto { get; set; } = true;
    public int LayoutAvatarSize { get; set; } = 500;
    public bool LayoutOutlines { get; set; } = true;
    public bool LayoutHitsOnly { get; set; } = true;
    public SliderPlacement SliderPlacement { get; set; } = SliderPlacement.CentreStage;
    public bool LayoutPrices { get; set; } = true;
    public int LayoutHitRows { get; set; } = 3;
    public int LayoutSettleSeconds { get; set; } = 2;
    public bool LayoutCycle { get; set; } = true;

    public CatchUpStyle CatchUpStyle { get; set; }
    /// <summary>
    /// Keys are matched case-insensitively. A plain dictionary created during deserialization would
    /// lose this comparer.
    /// </summary>
    public Dictionary<string, AirMode> Air { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public CommentaryVoice Max { get; set; } = new() { Name = "Max", Style = "Lively", Speed = 1.05 };
    public CommentaryVoice Riley { get; set; } = new() { Name = "Riley", Style = "Analyst", Speed = 0.95 };

    /// <summary>Off: the avatar goes quiet — no speaking at all.</summary>
    public bool VoiceOn { get; set; } = true;
    public bool SliderMarketWide { get; set; } = true;
    public int SoundCueMinSeconds { get; set; } = 60;
    public bool ReactionChuckles { get; set; } = true;
    public int ReactionMinSeconds { get; set; } = 120;
    public int VoiceLeadInMs { get; set; } = 250;
    public int VoiceTailMs { get; set; } = 150;
    public bool KeepClips { get; set; } = false;
    public bool KeepTrack { get; set; }
    public bool PlayThroughSpeakers { get; set; } = false;

    public int OverlayPort { get; set; } = 7313;
    /// <summary>The code on the show page.</summary>
    public string AccessCode { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);

    public bool ObsControlRecording { get; set; } = true;
    public bool ObsRefreshSources { get; set; } = true;
    public bool ObsMonitorVoices { get; set; } = true;
    public string ObsHost { get; set; } = "127.0.0.1";
    public int ObsPort { get; set; } = 4455;
    public string ObsPasswordEncrypted { get; set; } = "";

    public string FillerPrepTime { get; set; } = "08:15";
    public bool FillerNews { get; set; } = true;
    public int FillerCount { get; set; } = 6;
    public int FillerEveryMinutes { get; set; } = 20;
    public int FillerQuietSeconds { get; set; } = 60;
    public string IntroMusicDefault { get; set; } = "";
    public string OutroMusicDefault { get; set; } = "";
    public int SegmentMusicMaxSeconds { get; set; } = 30;
    public bool SliderIntro { get; set; } = true;
    public double SliderMusicVolume { get; set; } = 0.60;
    public int SliderSecondsPerSlide { get; set; } = 8;
    public int SliderNoMusicSeconds { get; set; } = 30;
    /// <summary>
    /// Looked up by the SliderKind enum name; a missing kind yields an empty string, not null.
    /// </summary>
    public Dictionary<string, string> SliderTracks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool CeoNewsAuto { get; set; } = true;
    public string CeoNewsPeople { get; set; } = "";
    public bool XAnnounce { get; set; } = true;
    public string XBearerEncrypted { get; set; } = "";
    public string XAccounts { get; set; } = "";
    public int XPollMinutes { get; set; } = 15;
    public int XDailyCap { get; set; } = 60;
    public bool XAuto { get; set; }
    public bool SliderAutoPremarket { get; set; } = true;
    public bool SliderAutoScoreboard { get; set; } = true;

    public string RecLabel { get; set; } = "Presenting";
    public RecPillStyle RecStyle { get; set; }
    public RecBlink RecBlink { get; set; }
    public int AvatarRotateMinutes { get; set; }
    public Chattiness Chattiness { get; set; }
    public bool ObsSync { get; set; }

    public string OllamaUrl { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "";

    public PriceMode Prices { get; set; } = PriceMode.Hidden;
    public bool HideSourceWhileRecording { get; set; } = true;
    public Dictionary<string, string> Pronunciations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Enums are stored as camelCase strings and names are read case-insensitively, so renaming an
    /// enum member or property breaks existing files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string FolderFor(string dataRoot) => Path.Combine(dataRoot, "commentary");

    public static CommentarySettings Load(string dataRoot)
    {
        try
        {
            var file = Path.Combine(FolderFor(dataRoot), "settings.json");
            // A missing file, unreadable JSON or a literal null all fall through to defaults
            // below.
            if (File.Exists(file) && JsonSerializer.Deserialize<CommentarySettings>(File.ReadAllText(file), Json) is { } s)
            {
                // Drops blank tickers and keeps only the first 12, in file order. Duplicates are
                // kept, and lookups return the first match.
                s.Tickers = s.Tickers.Where(t => !string.IsNullOrWhiteSpace(t.Ticker)).Take(MaxTickers).ToList();
                return s;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // On any failure the settings are rebuilt from defaults, so a corrupt file is overwritten
        // on the next Save.
        return new();
    }

    public void Save(string dataRoot)
    {
        var dir = FolderFor(dataRoot);
        // Creates the commentary folder on first save; this is a no-op if it already exists.
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "settings.json");
        // Tmp-then-rename: a crash or a full disk mid-write must not leave a
        // half-written settings.json.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        // The overwriting move replaces the old file in a single step, so readers see the old
        // contents or the new, never a mix.
        File.Move(file + ".tmp", file, overwrite: true);
    }

    public CommentaryTicker? For(string ticker) =>
        Tickers.FirstOrDefault(t => string.Equals(t.Ticker, ticker, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A spoken name for a watchlist row we know — explicit pronunciation
///    overrides always win, this only fills the gap for well-known ones.</summary>
public static class CommentaryNames
{
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NVDA"] = "Nvidia", ["AAPL"] = "Apple", ["MSFT"] = "Microsoft", ["AMZN"] = "Amazon",
        ["GOOGL"] = "Google", ["GOOG"] = "Google", ["META"] = "Meta", ["TSLA"] = "Tesla",
        ["AMD"] = "AMD", ["NFLX"] = "Netflix", ["AVGO"] = "Broadcom", ["INTC"] = "Intel",
        ["SMCI"] = "Super Micro", ["PLTR"] = "Palantir", ["COIN"] = "Coinbase",
        ["MSTR"] = "MicroStrategy", ["ARM"] = "Arm", ["MU"] = "Micron", ["ORCL"] = "Oracle",
        ["CRM"] = "Salesforce", ["ADBE"] = "Adobe", ["ASML"] = "ASML", ["TSM"] = "TSMC",
        ["JPM"] = "JPMorgan", ["BAC"] = "Bank of America", ["XOM"] = "Exxon", ["WMT"] = "Walmart",
        ["DIS"] = "Disney", ["BA"] = "Boeing", ["UBER"] = "Uber", ["SHOP"] = "Shopify",
        ["SOFI"] = "SoFi", ["HOOD"] = "Robinhood", ["RIVN"] = "Rivian", ["LCID"] = "Lucid",
        ["NIO"] = "NIO", ["SPY"] = "the S&P ETF", ["QQQ"] = "the Nasdaq ETF", ["IWM"] = "small caps",
        ["ABT"] = "Abbott", ["ACN"] = "Accenture", ["AMGN"] = "Amgen", ["APA"] = "APA",
        ["CLX"] = "Clorox",
        ["BTC"] = "Bitcoin", ["ETH"] = "Ethereum",
    };
    /// <summary>
    /// Whitespace is trimmed and matching ignores case. An unknown ticker returns an empty string,
    /// not null; a null ticker throws.
    /// </summary>
    public static string Guess(string ticker) => Known.TryGetValue(ticker.Trim(), out var n) ? n : "";
}

public static class CommentRules
{
    /// <summary>A broadcast runs on cube results, the pin before the lows, cube
    ///    completions and traps.</summary>
    public static int Priority(CommentKind k) => k switch
    {
        CommentKind.SetupHit or CommentKind.SetupMiss
            or CommentKind.CubeHit or CommentKind.CubeMiss => 100,
        CommentKind.CubeComplete => 90,
        CommentKind.SetupPin => 80,
        CommentKind.Trap or CommentKind.StopRun => 75,
        CommentKind.Gap => 70,
        CommentKind.CubeLevel => 70,
        CommentKind.CycleNote => 55,
        CommentKind.Replay => 20,
        CommentKind.Premarket => 50,
        CommentKind.Futures => 30,
        CommentKind.News => 72,
        CommentKind.Absorption => 58,
        CommentKind.NewsReaction => 52,
        CommentKind.Buzz => 38,
        CommentKind.Explainer => 12,
        CommentKind.NearTarget or CommentKind.NearFail => 65,
        CommentKind.SetupExp or CommentKind.CubeExp => 60,
        CommentKind.BuildUp => 55,
        CommentKind.Halfway or CommentKind.TimeLow => 50,
        CommentKind.CubeStart => 45,
        CommentKind.VwapUp or CommentKind.VwapDown or CommentKind.DayHigh or CommentKind.DayLow
            or CommentKind.BigMove or CommentKind.ChipOn or CommentKind.Busy => 40,
        CommentKind.CubeReset => 35,
        _ => 10,
    };

    /// <summary>RESULTS always speak — a miss is announced exactly like a hit.</summary>
    public static bool AlwaysSend(CommentKind k) => k is CommentKind.SetupHit or CommentKind.CubeHit
        or CommentKind.SetupMiss or CommentKind.CubeMiss;

    /// <summary>
    /// These are the low-weight kinds; Futures is 30, the rest are 40.
    /// </summary>
    public static bool Minor(CommentKind k) => k is CommentKind.Futures or CommentKind.DayHigh or CommentKind.DayLow
        or CommentKind.BigMove or CommentKind.ChipOn or CommentKind.Busy;

    /// <summary>
    /// The results, the pin, completions, traps and news mark chapters; everything else does not.
    /// </summary>
    public static bool Chapter(CommentKind k) => k is CommentKind.SetupPin or CommentKind.SetupHit
        or CommentKind.SetupMiss or CommentKind.CubeComplete or CommentKind.CubeHit or CommentKind.CubeMiss
        or CommentKind.Trap or CommentKind.StopRun or CommentKind.News;
}

/// <summary>How numbers are spoken — a cap or floor is "839, 90", never
///    "eight hundred and thirty-nine point nine zero".</summary>
public static class Speak
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Index prices are more precise than human speech needs — SAPI reading
    ///    "28,294.5207421875" is worse than "28,294". Smaller prices keep two.</summary>
    public static string Price(decimal p)
    {
        // From 1000 up the value is rounded to a whole number with group separators, e.g. 28294.52
        // gives "28,294"; midpoints round to even, so 1000.5 gives "1,000".
        if (p >= 1000) return Math.Round(p).ToString("#,0", Inv);
        var whole = Math.Floor(p);
        // Cents are rounded, not truncated, so 12.345 gives 34 (banker's rounding to even) and
        // 12.355 gives 36. A negative price floors down, so -1.25 reads "-2, 75".
        var cents = (int)Math.Round((p - whole) * 100m);
        // Rounding the fraction can reach 100 cents, e.g. 12.996 gives cents 100; this carries it
        // into the whole part so it reads "13 even" rather than "12, 100".
        if (cents == 100) { whole += 1; cents = 0; }
        return cents != 0
            ? whole.ToString("0", Inv) + ", " + cents.ToString("00", Inv)
            : whole.ToString("0", Inv) + " even";
    }
    /// <summary>
    /// Bands are checked in order on the absolute value, so the sign never reaches speech: under
    /// 0.15 is "a hair", 0.20–0.30 is a quarter, 0.44–0.56 a half, 0.92–1.08 one percent. Anything
    /// else rounds to two places below 1 and one place from 1 up, e.g. -2.34 gives "about 2.3
    /// percent".
    /// </summary>
    public static string Pct(decimal pct) => Math.Abs(pct) < 0.15m ? "a hair"
        : Math.Abs(Math.Abs(pct) - 0.25m) < 0.05m ? "about a quarter percent"
        : Math.Abs(Math.Abs(pct) - 0.5m) < 0.06m ? "about half a percent"
        : Math.Abs(Math.Abs(pct) - 1m) < 0.08m ? "about one percent"
        : "about " + Math.Round(Math.Abs(pct), Math.Abs(pct) < 1 ? 2 : 1).ToString("0.##", Inv) + " percent";
    /// <summary>
    /// Anything that rounds to one minute or less, including zero and negative spans, reads "a
    /// minute". Whole hours from 60 up read as hours, e.g. 120 gives "2 hours", but 90 stays "90
    /// minutes".
    /// </summary>
    public static string Minutes(TimeSpan t) => (int)Math.Round(t.TotalMinutes) is var m && m > 1
        ? m < 60 || m % 60 != 0 ? m + " minutes"
            : m / 60 == 1 ? "an hour" : m / 60 + " hours"
        : "a minute";
    /// <summary>Indices hover near four figures and their digits are the whole point
    ///    on air — cents stay, a feed jitter loses the long tail.</summary>
    public static string ShowPrice(decimal? p) => p is { } v ? v.ToString(v >= 1000 ? "#,0.00" : "0.00", Inv) : "—";
    /// <summary>A dollar amount to the cent for the screen, so every on-screen dollar
    ///    reads alike.</summary>
    public static string ShowDollars(decimal d) => "$" + Math.Abs(d).ToString(Math.Abs(d) >= 1000 ? "#,0.00" : "0.00", Inv);
    /// <summary>
    /// The sign is always shown, except that zero shows as 0.00 with no sign.
    /// </summary>
    public static string ShowPct(decimal? p) => p is { } v ? v.ToString("+0.00;-0.00;0.00", Inv) + "%" : "—";

    /// <summary>A dollar amount to the cent — no "point"; from a hundred up, whole dollars.</summary>
    public static string Dollars(decimal d)
    {
        // Sign is dropped here, so a loss and a gain of the same size read identically; the caller
        // must say which it is.
        d = Math.Abs(d);
        // From 100 up, cents are dropped and the amount is rounded, e.g. 1234.56 gives "1,235
        // dollars".
        if (d >= 100) return Math.Round(d).ToString("#,0", Inv) + " dollars";
        var whole = Math.Floor(d);
        var cents = (int)Math.Round((d - whole) * 100m);
        // Same carry as in Price: 4.999 becomes 5 dollars even rather than 4 dollars 100.
        if (cents == 100) { whole += 1; cents = 0; }
        return whole == 0 ? cents + (cents == 1 ? " cent" : " cents")
            : whole.ToString("0", Inv) + (whole == 1 ? " dollar" : " dollars")
            + (cents == 0 ? " even" : " " + cents.ToString("00", Inv));
    }
}
