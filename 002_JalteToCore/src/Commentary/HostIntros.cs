using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.Commentary;

/// <summary>
/// The greeting the two hosts give when the stream comes alive.
///
/// This is the difference between a radio show and a dashboard left running: you
/// say hello, you introduce the show, and you are honest about what the viewer is
/// listening to.
/// </summary>
public static class HostIntros
{
    /// <summary>A short heading for the disclaimer.</summary>
    public const string DisclaimerHead = "For education only. Not financial advice.";

    /// <summary>Used when the operator has not written their own.</summary>
    public const string BuiltInDisclaimer =
        "{max} and {riley} are AI voices. This is automated commentary on market data, "
      + "not a recommendation to buy or sell anything. Trading involves risk; do your own research.";

    /// <summary>
    /// Each line may use {max}, {riley} and {show}; Fill replaces only those three, so any other
    /// brace text is read aloud as written.
    /// </summary>
    public static readonly string[] BuiltInMax =
    {
        "We're your AI hosts for {show}. I'm {max}, and I'll call the action as it happens.",
        "Quick hello first: we're your AI hosts. I'm {max}, on the play-by-play.",
        "Hi everyone, we're the AI voices of {show}. I'm {max}, calling the plays.",
        "Before we start: we're your AI commentators. I'm {max}, here for every trigger and every result.",
    };

    /// <summary>
    /// Picked independently of the Max line, so every pairing of the two sets can occur.
    /// </summary>
    public static readonly string[] BuiltInRiley =
    {
        "And I'm {riley}, here with the context. We welcome you to this stream.",
        "And I'm {riley}, adding the why behind the moves. Welcome to the stream.",
        "I'm {riley}, the color voice. Glad you're here, and welcome to the stream.",
        "And I'm {riley}. We're happy to have you, so welcome to {show}.",
    };

    /// <summary>
    /// The operator's lines when they have written any, otherwise the built-in set.
    ///
    /// A blank entry in their own list is dropped rather than played as a pause,
    /// and the rest are trimmed.
    /// </summary>
    public static IReadOnlyList<string> Lines(IReadOnlyList<string>? mine, string[] builtIn)
    {
        // Whitespace-only entries are dropped before trimming, so a list of only blanks counts as
        // none written and the built-in set is used.
        var own = (mine ?? Array.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l.Trim()).ToList();
        // The built-in array is returned itself, not a copy, and Pick indexes it by Count, so it
        // must never be empty.
        return own.Count > 0 ? own : builtIn;
    }

    /// <summary>
    /// "{show}" is filled so the lines work for any stream instead of being
    /// welcomed "to the channel" in a stream called something else.
    /// </summary>
    public static string Fill(string template, string max, string riley, string show)
        => template.Replace("{max}", max).Replace("{riley}", riley).Replace("{show}", show);

    /// <summary>
    /// A blank or missing title becomes "the stream", so "{show}" never fills in as empty text.
    /// </summary>
    public static string ShowName(string? title)
        => string.IsNullOrWhiteSpace(title) ? "the stream" : title.Trim();

    /// <summary>
    /// One line for each voice, each picked at random from its own set.
    /// </summary>
    public static (string Max, string Riley) Pick(CommentarySettings s, string max, string riley, Random rng)
    {
        // The show name is resolved once so both lines name the show the same way.
        var show = ShowName(s.SessionTitle);

        // Max and Riley fall back separately: an operator can write lines for one host and keep
        // the built-in set for the other.
        var m = Lines(s.HostIntroMax, BuiltInMax);
        var r = Lines(s.HostIntroRiley, BuiltInRiley);

        // The Max line is drawn before the Riley line, which fixes the order of draws on rng.
        return (Fill(m[rng.Next(m.Count)], max, riley, show),
                Fill(r[rng.Next(r.Count)], max, riley, show));
    }

    /// <summary>
    /// The disclaimer text: the operator's own when written, otherwise the built-in
    /// one, with the host names and show name filled in.
    /// </summary>
    public static string Disclaimer(CommentarySettings s, string max, string riley)
        => Fill(string.IsNullOrWhiteSpace(s.DisclaimerText) ? BuiltInDisclaimer : s.DisclaimerText.Trim(),
                max, riley, ShowName(s.SessionTitle));

    /// <summary>
    /// True when an intro is owed: on the first session of a new day, on every
    /// session, or never, depending on the mode.
    /// </summary>
    public static bool Due(HostIntroMode mode, string dayKey, string? lastDay)
        => mode switch
        {
            HostIntroMode.FirstOfDay => lastDay != dayKey,
            HostIntroMode.EverySession => true,
            _ => false,
        };
}
