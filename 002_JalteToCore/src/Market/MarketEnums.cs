using System.Reflection;

namespace JalteTo.Core.Market;

/// <summary>
/// An enum value under the engine's own (first declared) name, lowercased. The App's alias names
/// share the values, and ToString may pick an alias ("hitStop" for <see cref="SetupStatus.Miss"/>),
/// which the session files and the daily report don't read.
/// </summary>
public static class EnumNames
{
    public static string Canon<T>(T value) where T : struct, Enum => Name(value).ToLowerInvariant();

    /// <summary>The engine's own (first declared) name, as declared.</summary>
    public static string Name<T>(T value) where T : struct, Enum =>
        typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(f => value.Equals(f.GetValue(null)))?.Name ?? value.ToString();
}

/// <summary>
/// Whether convergence levels must hold together or may build up over time.
/// </summary>
public enum ConvergenceCounting
{
    Together,
    Accumulate,
    /// <summary>The App's name for Accumulate.</summary>
    Order = Accumulate,
}

/// <summary>
/// The App also names Up as Long, Down as Short and Neutral as Either or Both.
/// </summary>
public enum ConvergenceDirection
{
    Up,
    Neutral,
    Down,
    Long = Up,
    Short = Down,
    Either = Neutral,
    Both = Neutral,
}

/// <summary>
/// Levels reached in order, Done after L3.
/// </summary>
public enum ConvergencePhase
{
    L1,
    L2,
    L3,
    Done,
    /// <summary>Held off until the run is reset; the step engine never sets it.</summary>
    AwaitingReset,
    // The App's names for the same phases.
    Layer1 = L1,
    Layer2 = L2,
    Step = L2,
    L1ToL2 = L2,
    StructureStop = L2,
    Layer3 = L3,
    Armed = L3,
    Confirm = L3,
    WaitingConfirm = L3,
    Pinned = Done,
    Holding = Done,
}

public enum ConvergenceStatus
{
    Wait,
    Pin,
    Hit,
    Miss,
    Expired,
    TimedOut,
    /// <summary>The App's own state; the step engine never sets it.</summary>
    NoSetup,
    // The App's names for the same states.
    Pending = Wait,
    Watch = Wait,
    Building = Wait,
    Pinned = Pin,
    Armed = Pin,
    Standing = Pin,
    Open = Pin,
    Complete = Pin,
    Achieved = Hit,
    HitTarget = Hit,
    Target = Hit,
    /// <summary>The stream's name for a run that hit.</summary>
    InPlay = Hit,
    Failed = Miss,
    Missed = Miss,
    HitStop = Miss,
    MissUnanswered = TimedOut,
    Void = Expired,
}

/// <summary>
/// How the cycle trend gates a setup.
/// </summary>
public enum CycleFilter
{
    Ignore,
    Friendly,
    NotAgainst,
    MinScore,
    MaxScore,
    /// <summary>The long score is at least the short one.</summary>
    BullCycle,
    /// <summary>The short score is above the long one.</summary>
    BearCycle,
    // The App's names for the same filters.
    Off = Ignore,
    Any = Ignore,
    Confirmed = Friendly,
    Early = NotAgainst,
    AtLeast = MinScore,
    ScoreAtLeast = MinScore,
    AtMost = MaxScore,
    ScoreBelow = MaxScore,
}

public enum DiscoverCategory
{
    MostActive,
    BigMovers,
    UnusualVolume,
    Peers,
    LeadingSectors,
    Community,
    Earnings,
}

/// <summary>
/// The direction of a feed switch, None if no switch.
/// </summary>
public enum FailoverChange
{
    None,
    ToBackup,
    ToPrimary,
    UsingBackup = ToBackup,
}

public enum MarketFilter
{
    Ignore,
    Up,
    Down,
    Any = Ignore,
}

public enum MoverList
{
    Gainers,
    Losers,
    Active,
    Actives = Active,
}

public enum SetupBias
{
    Bull,
    Neutral,
    Bear,
    Bullish = Bull,
    Bearish = Bear,
}

/// <summary>
/// The App also names Up as Long or Bull and Down as Short, Bear or Below.
/// </summary>
public enum SetupDirection
{
    Up,
    Neutral,
    Down,
    Long = Up,
    Bull = Up,
    Short = Down,
    Bear = Down,
    Below = Down,
}

/// <summary>
/// How long after a setup it is judged.
/// </summary>
public enum SetupEvalPeriod
{
    Min15,
    Min30,
    Hour1,
    Hour2,
    Hour4,
    EndOfDay,
    // The App's names: a scalp is judged over 15 minutes, an intraday setup over the default hour.
    Scalp = Min15,
    Intraday = Hour1,
    Day = EndOfDay,
}

public enum SetupHighlightMode
{
    Row,
    Text,
    TextColor = Text,
}

public enum SetupRowLayout
{
    Auto,
    OneLine,
    TwoLines,
    TwoLine = TwoLines,
}

public enum SetupStatus
{
    Active,
    Hit,
    Miss,
    Expired,
    // The App's names for the same states.
    Open = Active,
    Live = Active,
    Pin = Active,
    InProgress = Active,
    Triggered = Active,
    Beyond = Active,
    HitTarget = Hit,
    Target = Hit,
    /// <summary>The stream's name for a resolved hit.</summary>
    LivePnl = Hit,
    Missed = Miss,
    Failed = Miss,
    HitStop = Miss,
    TimedOut = Expired,
}
