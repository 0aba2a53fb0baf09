namespace JalteTo.Core.Market;

/// <summary>
/// Whether convergence levels must hold together or may build up over time.
/// </summary>
public enum ConvergenceCounting
{
    Together,
    Accumulate,
}

public enum ConvergenceDirection
{
    Up,
    Neutral,
    Down,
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
}

public enum ConvergenceStatus
{
    Wait,
    Pin,
    Hit,
    Miss,
    Expired,
    TimedOut,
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
}

public enum MarketFilter
{
    Ignore,
    Up,
    Down,
}

public enum MoverList
{
    Gainers,
    Losers,
    Active,
}

public enum SetupBias
{
    Bull,
    Neutral,
    Bear,
}

public enum SetupDirection
{
    Up,
    Neutral,
    Down,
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
}

public enum SetupHighlightMode
{
    Row,
    Text,
}

public enum SetupRowLayout
{
    Auto,
    OneLine,
    TwoLines,
}

public enum SetupStatus
{
    Active,
    Hit,
    Miss,
    Expired,
}
