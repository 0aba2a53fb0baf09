/*
 * Value sets and string keys for the display code, with no logic of their own; the key classes use
 * string constants, so anything matching them compares text and must spell it exactly as written
 * here.
 */
namespace JalteTo.Core.Display;

/// <summary>
/// None is declared first, so an unset ChipCadence reads as None.
/// </summary>
public enum ChipCadence
{
    None,
    Live,
    Daily,
    Weekly,
    Historical,
}

public enum HeaderNoticeKind
{
    Update,
    SetupAlpaca,
    SetupTiingo,
    Promote,
    SuggestTradier,
}

public enum IconBias
{
    Bull,
    Bear,
    Warn,
    Neutral,
}

/// <summary>
/// ValueAndChange comes first, so it is the value an unset field holds.
/// </summary>
public enum MarketDisplay
{
    ValueAndChange,
    ValueAndPercent,
    PercentOnly,
    ChangeOnly,
    ValueOnly,
}

public static class NamedRuleKeys
{
    public const string Trap = "trap";
    public const string FailedRetail = "failedRetail";
    public const string Absorption = "absorption";
}

public static class ProfileIconKeys
{
    public const string AccumBag = "accumBag";
    public const string Bagholder = "bagholder";
    public const string SecureBag = "secureBag";
    public const string NearVal = "nearVal";
    public const string NearVah = "nearVah";
    public const string VahFlip = "vahFlip";
    public const string RejectVal = "rejectVal";
    public const string VahHold = "vahHold";
    public const string BearUnderVal = "bearUnderVal";
    public const string Chop = "chop";
    public const string Squeeze = "squeeze";
    public const string ValDefended = "valDefended";
    public const string PocMagnet = "pocMagnet";
    public const string RtBreakout = "rtBreakout";
    public const string RtFailedBreak = "rtFailedBreak";
    public const string RtBreakdown = "rtBreakdown";
    public const string RtStretch = "rtStretch";
    /// <summary>
    /// These two hold spaced, capitalized phrases, unlike the camelCase keys above.
    /// </summary>
    public const string GroupProfile = "Icons on the card";
    public const string GroupRightOfTicker = "Right of ticker";
}
