using System.Text.Json.Serialization;

namespace JalteTo.Core.Commentary;

/// <summary>How much the companion talks.</summary>
public enum Chattiness
{
    /// <summary>Steady. The default.</summary>
    Normal,

    /// <summary>A little lighter.</summary>
    Calm,

    /// <summary>A little more.</summary>
    Lively,

    /// <summary>The fewest lines, e.g. while a single voice has a queue.</summary>
    Quiet,
}

/// <summary>
/// How the "Commentary with X" settings group lays out.
/// </summary>
public enum CommentaryLayoutMode
{
    /// <summary>
    /// Hides the group entirely.
    /// </summary>
    Off,

    /// <summary>Two cards side by side, handles and channels only.</summary>
    Sides,

    /// <summary>One combined card.</summary>
    Desk,

    /// <summary>The full two-card layout, side by side.</summary>
    Column,

    /// <summary>The dashboard's own commentary layouts: ticker cards, the board, the big board,
    /// or the commentary feed alone.</summary>
    Tickers,
    Board,
    BigBoard,
    Commentary,
}
