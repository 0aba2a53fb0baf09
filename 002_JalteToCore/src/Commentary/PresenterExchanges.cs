namespace JalteTo.Core.Commentary;

/// <summary>
/// Short scripted exchanges between the host and the analyst after a line worth talking about:
/// Riley asks or adds, Max answers. Turns carry the template placeholders ({ticker}, {name}, …)
/// and are filled when they are spoken.
/// </summary>
public static class PresenterExchanges
{
    private static readonly Dictionary<PhraseTone, (Speaker S, string T)[][]> Scripts = new()
    {
        [PhraseTone.Win] =
        [
            [(Speaker.Riley, "{ticker} paid out there. What made that one work?"), (Speaker.Max, "The setup lined up and the move followed through. That's the plan doing its job.")],
            [(Speaker.Riley, "Another result on {ticker}."), (Speaker.Max, "And it got there without giving much back. That's the kind you want.")],
        ],
        [PhraseTone.Loss] =
        [
            [(Speaker.Riley, "{ticker} didn't make it."), (Speaker.Max, "No shame in that. The level was clear, it broke, and that's the answer.")],
            [(Speaker.Riley, "A miss on {ticker}. Anything to learn?"), (Speaker.Max, "Only that the market didn't agree this time. The rules keep the loss small.")],
        ],
        [PhraseTone.Trigger] =
        [
            [(Speaker.Riley, "{name} just fired on {ticker}."), (Speaker.Max, "Now the clock starts. Let's see whether buyers back it up.")],
        ],
    };

    /// <summary>A beginner gets one more turn that says what just happened in plain words.</summary>
    private const string Plain = "In plain words: a setup is a set of conditions we wait for; a result is whether the price then did what it said.";

    /// <summary>An exchange for the line, or null when the kind has none.</summary>
    public static List<(Speaker S, string T)>? For(CommentEvent pick, AudienceLevel audience, Random rng)
    {
        var tone = pick.Kind switch
        {
            CommentKind.SetupHit or CommentKind.CubeHit => PhraseTone.Win,
            CommentKind.SetupMiss or CommentKind.CubeMiss => PhraseTone.Loss,
            CommentKind.SetupPin or CommentKind.CubeComplete => PhraseTone.Trigger,
            _ => PhraseTone.None,
        };
        if (!Scripts.TryGetValue(tone, out var scripts)) return null;
        var turns = scripts[rng.Next(scripts.Length)].ToList();
        if (audience == AudienceLevel.Beginner) turns.Add((Speaker.Riley, Plain));
        return turns;
    }
}
