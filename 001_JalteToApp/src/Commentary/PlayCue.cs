// One commentator's line, handed to the UI to type onto its play-by-play readout
// and (later) speak — plus the outcome flags that drive the win streak, and the
// world-class decoration (SOT):
//   ArcId — the story-arc that folds the setup, the result and the post-mortem into
//           ONE readout episode (Mad TV's "and that, too" / the ticker-tape beside
//           the screen co-witnessing without stealing the show); "" = standalone.
//   Move  — the measured ± P&L %, stamped on results (delight; never alters content).
//   Env   — the weather read: a subtly different LOOK, never the words.
namespace JalteTo.App.Commentary;

/// <summary>
/// Kind alone decides the result flags below. Entry, Target and Fail are nullable so a line that
/// carries no trade levels can leave them empty.
/// </summary>
public sealed record PlayCue(
    string Who, string Text, string Ticker,
    JalteTo.Core.Commentary.CommentKind Kind, string Name,
    bool Up, decimal? Entry, decimal? Target, decimal? Fail,
    int Ms, int Waiting, bool Demo, bool Followed)
{
    /// <summary>This cue carries a measured account result the UI won't otherwise invent.</summary>
    public bool IsResult => Kind is JalteTo.Core.Commentary.CommentKind.Outcome
        or JalteTo.Core.Commentary.CommentKind.OutcomeMiss
        or JalteTo.Core.Commentary.CommentKind.Win
        or JalteTo.Core.Commentary.CommentKind.Loss
        or JalteTo.Core.Commentary.CommentKind.PostMortem
        or JalteTo.Core.Commentary.CommentKind.PostMortemMiss;

    /// <summary>IsResult AND the account made money — the ONLY thing that adds a
    /// streak. A fibbing/stale/losing result can never grow one.</summary>
    public bool IsHit => Kind is JalteTo.Core.Commentary.CommentKind.Outcome
        or JalteTo.Core.Commentary.CommentKind.Win or JalteTo.Core.Commentary.CommentKind.PostMortem;

    /// <summary>
    /// An empty ArcId marks a standalone cue. A shared id folds the setup, the result and the
    /// post-mortem into one readout episode.
    /// </summary>
    public string ArcId { get; init; } = "";
    /// <summary>
    /// Move is null unless a result stamps it, and it never changes the text.
    /// </summary>
    public decimal? Move { get; init; }
    /// <summary>
    /// An empty Env leaves the default look. Env only alters appearance, never the words.
    /// </summary>
    public string Env { get; init; } = "";
}
