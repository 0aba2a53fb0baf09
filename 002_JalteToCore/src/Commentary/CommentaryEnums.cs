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
}

public enum DayPhase
{
    PreMarket,
    Open,
    Midday,
    Close,
    After,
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
}

public enum PlayPlan
{
    Focus,
    Desk,
    Floor,
}

public enum PriceMode
{
    Live,
    Hidden,
    Delayed,
}

public enum RecBlink
{
    Blink,
    Slow,
    Steady,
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
}

public enum ScreenName
{
    Ticker,
    Name,
    Both,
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
}

public enum SliderPlacement
{
    Source,
    CentreStage,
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
}

public enum VoiceChannels
{
    Same,
    Separate,
}
