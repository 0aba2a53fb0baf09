using System.Text.RegularExpressions;

namespace JalteTo.App.Services;

/// <summary>Splits a chat message into plain text, $TICKER mentions and #room mentions.</summary>
public static partial class ChatMentions
{
    public enum Kind { Text, Ticker, Room }

    /// <summary>One piece of the message: Display is the text as written; Key is the upper-case
    /// ticker or the room key (empty for text).</summary>
    public sealed record Piece(Kind Kind, string Display, string Key);

    [GeneratedRegex(@"(?<![\w$#])([$#])([A-Za-z][A-Za-z0-9._-]{0,31})")]
    private static partial Regex Mention();

    /// <summary>A $ mention is a ticker when BoardTickers would accept it; a # mention is a room
    /// when <paramref name="rooms"/> knows the token (case-insensitive). Anything else stays text.</summary>
    public static IEnumerable<Piece> Parse(string? text, IReadOnlyDictionary<string, string> rooms)
    {
        text ??= "";
        int at = 0;
        foreach (Match m in Mention().Matches(text))
        {
            var token = m.Groups[2].Value.TrimEnd('.', '-', '_');
            string? key = m.Groups[1].Value == "$"
                ? JalteTo.Core.Market.BoardTickers.Normalize(token)
                : rooms.TryGetValue(token, out var room) ? room : null;
            if (key is null) continue;
            if (m.Index > at) yield return new Piece(Kind.Text, text[at..m.Index], "");
            var shown = m.Groups[1].Value + token;
            yield return new Piece(m.Groups[1].Value == "$" ? Kind.Ticker : Kind.Room, shown, key);
            at = m.Index + shown.Length;
        }
        if (at < text.Length) yield return new Piece(Kind.Text, text[at..], "");
    }
}
