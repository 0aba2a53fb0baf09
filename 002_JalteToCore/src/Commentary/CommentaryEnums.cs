namespace JalteTo.Core.Commentary;

/// <summary>
/// When posts or other clips are allowed on air.
/// </summary>
public enum AirMode
{
    Always,
    WhenQuiet,
    RoundupOnly,
    Never,
    /// <summary>Another name for Always.</summary>
    On = Always,
}

/// <summary>
/// How announcements are spread across the session.
/// </summary>
public enum AnnounceSpacing
{
    Even,
    FrontLoad,
}

public enum AnnounceVoice
{
    Alternate,
    Max,
    Riley,
    MaxOnly = Max,
    NovaOnly = Riley,
}

/// <summary>
/// The listener knowledge the lines are pitched at.
/// </summary>
public enum AudienceLevel
{
    Beginner,
    Mixed,
    Pro,
}

public enum ChartLayout
{
    Auto,
    Daily,
    Split,
    /// <summary>The names the chart picker uses: the daily backdrop, the split for a chosen arc.</summary>
    DailyAndToday = Auto,
    DailyOnly = Daily,
    TodayThenDaily = Split,
}

/// <summary>
/// Every kind of spoken clip; the companion picks lines and rules by this.
/// </summary>
public enum CommentKind
{
    BuildUp,
    SetupPin,
    Halfway,
    NearTarget,
    NearFail,
    TimeLow,
    SetupHit,
    SetupMiss,
    SetupExp,
    CubeStart,
    CubeLevel,
    CubeComplete,
    CubeHit,
    CubeMiss,
    CubeExp,
    CubeReset,
    VwapUp,
    VwapDown,
    DayHigh,
    DayLow,
    BigMove,
    ChipOn,
    Busy,
    Recap,
    Rollup,
    CatchUp,
    BoardHit,
    BoardMiss,
    BoardNote,
    Banter,
    Announcement,
    Trap,
    StopRun,
    Absorption,
    News,
    NewsReaction,
    Buzz,
    Explainer,
    Premarket,
    Futures,
    Gap,
    Replay,
    CycleNote,
    // Price moves, Watching through Invalidated (and VwapUp, VwapDown, DayHigh, DayLow, BigMove):
    // a catch-up replays them only when CatchUpMoves is on.
    Watching,
    Breakout,
    Squeeze,
    BounceUp,
    BounceDown,
    Invalidated,

    // The App's own kinds: labels, logs and visual sync; the engine has no line for them.
    ArcComplete, ArcExpired, ArcHit, ArcMiss, ArcReset, ArcResult, ArcWatch, Around,
    BoardChip, BoardSummary, BounceHit, BounceMiss, BuzzSpoken, Calendar, ChartShown, CoachCue,
    Convergence, Earnings, Lesson, LevelComplete, LevelFailed, LevelTimeout, Loss, MarketNote,
    MicLine, Milestone, NewsHighlight, NewsInsight, OperatorNote, Outcome, OutcomeMiss, PostMortem,
    PostMortemMiss, PreSessionNote, Queued, ReplayPoint, SessionEnd, SessionStart, Slider, Strike,
    SuperBounce, SuperMilestone, TrapBail, TrapGrade, TrapSummary, Win,

    // The App's names for the events the engine speaks.
    SetupArmed = SetupPin, Pin = SetupPin, Hit = SetupHit, Target = SetupHit, Miss = SetupMiss,
    SetupExpired = SetupExp, SetupTimeUp = SetupExp, CubeBuild = CubeStart, CubePhase = CubeLevel,
    CubeExpired = CubeExp, CubeTimeUp = CubeExp, AbandonArmed = Halfway, IndicatorHalfway = Halfway,
    TargetHalf = Halfway, ArcNear = NearTarget, SetupNearTarget = NearTarget, ArcNearFail = NearFail,
    SetupNearFail = NearFail, MilestoneTimeLow = TimeLow, AboutToHit = BuildUp, TickUp = BuildUp,
    AboveVwap = VwapUp, BreakVWAP = VwapUp, BelowVwap = VwapDown, LoseVWAP = VwapDown,
    NewHigh = DayHigh, NewLow = DayLow, Plunge = DayLow, BigMoveUp = BigMove, Surge = BigMove,
    FillerMove = BigMove, IndicatorChip = ChipOn, GreenLight = ChipOn, FailedBreakout = Trap,
    FailedBreakdown = Trap, GapAtOpen = Gap, FuturesRead = Futures, PremarketMovers = Premarket,
    Headline = News, SocialPost = Buzz, DemoNote = Recap,
    /// <summary>The director's minute roundup (Name "roundup").</summary>
    RoundUp = Rollup,
}

public enum DayPhase
{
    PreMarket,
    Open,
    Midday,
    Close,
    After,
    /// <summary>Weekends, holidays and overnight.</summary>
    Closed,
}

/// <summary>
/// How emotion is carried in speech output.
/// </summary>
public enum EmotionMode
{
    Speed,
    Tags,
    Off,
    Sounds,
    SmallSounds = Speed,
    EngineTags = Tags,
    RecordedSounds = Sounds,
    Ignore = Off,
    /// <summary>Human on the local engines; the Server reads the tags itself.</summary>
    Dynamic,
    Human,
    Calm,
    Flat,
}

public enum HostIntroMode
{
    Off,
    FirstOfDay,
    EverySession,
}

/// <summary>
/// Where lines come from: fixed templates or a local Ollama model.
/// </summary>
public enum LineWriter
{
    Templates,
    Ollama,
}

public enum NameMode
{
    Mix,
    Name,
    Ticker,
}

/// <summary>
/// Which news stories reach the on-screen slider.
/// </summary>
public enum NewsSliderMode
{
    Off,
    BigStories,
    AllStories,
    BigStory = BigStories,
    All = AllStories,
    StorySlider = AllStories,
}

public enum OverlayLook
{
    Clear,
    Solid,
    Page,
}

public enum PhraseTone
{
    None,
    Win,
    Loss,
    Trigger,
    Watch,
    Tension,
    Move,
    Info,
}

public enum PlayCalls
{
    Results,
    ResultsAndSetups,
    Everything,
    ResultsOnly = Results,
    Setups = ResultsAndSetups,
    All = Everything,
}

/// <summary>
/// The Play-by-Play plan. Focus is the base plan (Free, Solo and Analyst are its names in the
/// panels), Desk adds the full calls (FullPbp), Floor adds Creator Studio and two voices
/// (Studio, Multi). Booth is the advanced card the plans window shows between Desk and Floor.
/// </summary>
public enum PlayPlan
{
    Focus,
    Desk,
    Booth,
    Floor,
    Free = Focus,
    Solo = Focus,
    Analyst = Focus,
    FullPbp = Desk,
    Studio = Floor,
    Multi = Floor,
}

public enum PriceMode
{
    Live,
    Hidden,
    Delayed,
    /// <summary>Numbers are spoken only here, and only when live prices are allowed.</summary>
    Auto = Live,
    Off = Hidden,
    /// <summary>Every tick goes to the overlay.</summary>
    Tick,
}

public enum RecBlink
{
    Blink,
    Slow,
    Steady,
    None,
    Off = None,
}

public enum RecPillStyle
{
    Timer,
    OnAir,
}

public enum RoundupMode
{
    PlayByPlay,
    Roundups,
    Auto,
    Off,
}

public enum ScreenName
{
    Ticker,
    Name,
    Both,
    OwnName = Name,
    NameAndTicker = Both,
}

/// <summary>
/// Each panel the slider can show; CeoPosts carries the followed X accounts.
/// </summary>
public enum SliderKind
{
    News,
    Futures,
    PremarketMovers,
    Losers,
    HotStocks,
    TickerSnapshot,
    Scoreboard,
    Terms,
    CeoPosts,
    CompanyProfile,
    SetupsToday,
    ConvergenceToday,
    CycleCharts,
    Snapshot,
    Hot, Premarket, MarketMover, Movers, Profile, Profile3, Setups, Cubes, Convergence, Hits,
    Beats3, Moments, Term, Ceo, Story, StoryMoat, TrendingNews, TrendingWinners,
}

public enum SliderPlacement
{
    Source,
    CentreStage,
    OwnPage,
}

/// <summary>
/// None turns speech off.
/// </summary>
public enum SpeechEngine
{
    None,
    Windows,
    Piper,
    Server,
    Off = None,
}

/// <summary>
/// Custom means the viewer sets the limits by hand.
/// </summary>
public enum TalkBudget
{
    Light,
    Normal,
    Busy,
    Custom,
}

public enum TrapKind
{
    FailedBreakout,
    FailedBreakdown,
    StopRunLow,
    StopRunHigh,
    AbsorbBuy,
    AbsorbSell,
    UpperBoundary,
    BrkdayFake,
    FirstHourFlush,
    BreakoutFailed = FailedBreakout,
    BearTrap = FailedBreakdown,
}

public enum VoiceChannels
{
    Same,
    Separate,
}
