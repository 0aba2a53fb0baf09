using System.Collections.Generic;

namespace JalteTo.App.Commentary;

/// <summary>
/// Price, VWAP, high, low and change are nullable, so a missing figure stays null rather than
/// reading as zero.
/// </summary>
public sealed record CommentaryFacts(
    string Ticker,
    decimal? Price,
    decimal? Vwap,
    decimal? High,
    decimal? Low,
    decimal? ChangePct,
    IReadOnlySet<string> Signals)
{
    /// <summary>Facts that carry only the moment a line belongs to, for lines written off the board.</summary>
    public CommentaryFacts() : this("", null, null, null, null, null, new HashSet<string>()) { }

    /// <summary>When the arc the line speaks about started.</summary>
    public DateTimeOffset? ArcStart { get; init; }
    /// <summary>Time into the recording.</summary>
    public TimeSpan? Rec { get; init; }
    /// <summary>How long the arc had run when the line was written.</summary>
    public TimeSpan? EndSeconds { get; init; }
}
