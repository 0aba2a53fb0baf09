namespace JalteTo.Core.Commentary;

/// <summary>
/// Which voice delivers one clip.
/// </summary>
public enum Speaker
{
    /// <summary>
    /// The two voices; AnnounceVoice adds Alternate on top of these.
    /// </summary>
    Max,

    Riley,

    /// <summary>Other names the hub and the Play-by-Play pickers use for the two voices.</summary>
    Host = Max,
    Anchor = Max,
    Man = Max,
    Gloss = Max,
    RedundantBackup = Max,
    Nova = Riley,
    Alex = Riley,
    Woman = Riley,
    Analyst = Riley,
}

/// <summary>How a long miss is heard once the host is back.</summary>
public enum CatchUpStyle
{
    /// <summary>One line: "<c>N clips</c> while you were away." The default.</summary>
    Grouped,

    /// <summary>Every clip that was missed, in order.</summary>
    OneAtATime,

    One = OneAtATime,
}
