using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Which avatar set a line should use — "calm", "excited", "disappointed", "focused", "surprised", "laughing", "relaxed".
/// Moods the user named differently (happy, sad…) map across; other words stay as typed and an empty mood is calm.
/// </summary>
public static class AvatarMood
{
    /// <summary>
    /// The first word of each group is the canonical mood; Canon returns it for every word in the
    /// group.
    /// </summary>
    private static readonly string[][] Groups =
    [
        ["calm", "neutral", "default", "idle", "normal"],
        ["excited", "happy", "smile", "smiling", "joy", "hype"],
        ["disappointed", "sad", "frown", "upset"],
        ["focused", "thinking", "serious", "think"],
        ["surprised", "shocked", "wow", "surprise"],
        ["laughing", "laugh", "funny", "lol"],
        ["relaxed", "wave", "bye", "chill"],
    ];

    /// <summary>The mood a word means, on the app's own list — unknown words stay as typed (trimmed and lower-cased), an empty word is calm.</summary>
    public static string Canon(string? mood)
    {
        var m = (mood ?? "").Trim().ToLowerInvariant();
        // Matching is exact and case-folded, so "Happy " becomes "excited" but "happier" stays
        // "happier".
        var canon = Groups.FirstOrDefault(g => g.Contains(m))?[0];
        if (canon != null) return canon;
        // Empty or whitespace-only input becomes "calm".
        return m.Length == 0 ? "calm" : m;
    }

    /// <summary>The app's known moods.</summary>
    public static IReadOnlyList<string> All => [.. Groups.Select(g => g[0])];

    /// <summary>Is this one of the app's moods (or the obvious names for one)?</summary>
    public static bool Known(string? mood) => Groups.Any(g => g.Contains((mood ?? "").Trim().ToLowerInvariant()));

    /// Stage directions in a line that set the avatar's mood.
    private static readonly Regex Cue = new(@"\[(laughs|chuckles|sighs|gasps|excited|calm)\]", RegexOptions.Compiled);

    /// <summary>Strong moods take the avatar even inside a hold window.</summary>
    public static bool Strong(string? mood) => Canon(mood) is "excited" or "disappointed" or "laughing" or "surprised";

    /// <summary>A mood for a line, from what the line is and what it says. A [cue] in the line wins (laughs, chuckles, sighs, excited…), then the page moment, then wrapping at the end.</summary>
    public static string For(CommentKind kind, string? spoken, bool wrapUp = false)
    {
        // Only the first cue in the line counts, and it must be lower-case, so "[Laughs]" does not
        // match.
        var cue = spoken == null ? null : Cue.Match(spoken);
        if (cue != null && cue.Success) return cue.Groups[1].Value switch
        {
            "laughs" or "chuckles" => "laughing",
            "gasps" => "surprised",
            "sighs" => "disappointed",
            "excited" => "excited",
            _ => "calm",
        };
        // Kinds not listed here, and "[calm]" cues, fall through to calm, or to relaxed when
        // wrapping up.
        return kind switch
        {
            CommentKind.SetupHit or CommentKind.CubeComplete or CommentKind.CubeHit or CommentKind.BoardHit => "excited",
            CommentKind.SetupMiss or CommentKind.CubeMiss or CommentKind.BoardMiss => "disappointed",
            CommentKind.BuildUp or CommentKind.SetupPin or CommentKind.Halfway or CommentKind.NearTarget or CommentKind.NearFail or CommentKind.TimeLow or CommentKind.Explainer => "focused",
            CommentKind.BigMove or CommentKind.Trap or CommentKind.StopRun or CommentKind.Absorption or CommentKind.News => "surprised",
            _ => wrapUp ? "relaxed" : "calm",
        };
    }
}
