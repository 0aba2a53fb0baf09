/*
 * Immutable record bundling a session's names, time range, tickers, comment events and chapters
 * with two flags; collections default to empty arrays and Parts to one, so unset values are never
 * null.
 */
namespace JalteTo.Core.Commentary;

public sealed record VideoPostInput
{
    public string SessionName { get; init; } = "";
    public string ShowName { get; init; } = "";
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public IReadOnlyList<(string Ticker, string Name)> Tickers { get; init; } = Array.Empty<(string, string)>();
    public IReadOnlyList<CommentEvent> Events { get; init; } = Array.Empty<CommentEvent>();
    /// <summary>
    /// Each chapter's At position is stored as a string, not a time value.
    /// </summary>
    public IReadOnlyList<(int Part, string At, string Title)> Chapters { get; init; } = Array.Empty<(int, string, string)>();
    public int Parts { get; init; } = 1;
    public bool Test { get; init; }
    public bool Streamed { get; init; }
}
