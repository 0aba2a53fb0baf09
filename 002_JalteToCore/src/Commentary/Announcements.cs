namespace JalteTo.Core.Commentary;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Which scheduled line plays when a break comes round, and in what spoken shape. Pure.
/// </summary>
public static class Announcements
{
    /// <summary>
    ///  The next announcement to play: enabled, has text, has not yet had its cap today, and of those the
    /// one played fewest times today -- among equals, the one played longest ago, and a line never played
    /// at all sorts before every played one. Ties break list order. Null when nothing is eligible, which
    /// the caller answers with a normal break.
    /// </summary>
    public static CommentaryAnnouncement? Next(CommentarySettings s, AnnouncementLog log, string day)
        => s.Announcements
            .Where(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Text) && log.PlayedOn(day, a.Id) < Math.Max(1, a.TimesPerDay))
            .OrderBy(a => log.PlayedOn(day, a.Id))
            .ThenBy(a => log.LastPlayed(a.Id) ?? DateTimeOffset.MinValue)
            .FirstOrDefault();

    /// <summary>
    ///  Ten built-in ways of asking the viewer to attend to the thing that is about to be said, so the
    /// seam between the canned line and the live break does not land on the same words every time.
    /// </summary>
    public static readonly string[] DefaultIntros =
    [
        "As a reminder,",
        "Have you heard about this?",
        "Quick note:",
        "While we wait for the next setup,",
        "In case you missed it,",
        "Heads up,",
        "Before we get back to the board,",
        "Here's something worth knowing:",
        "A word from us:",
        "And one more thing,",
    ];

    /// <summary>
    ///  The attention-getting phrase for this break: one the settings list, else a built-in, drawn at
    /// random -- but not one of the most recently used ones while others are left. A list with nothing
    /// usable in it is the built-ins, because an empty opener is no opener.
    /// </summary>
    public static string Intro(CommentarySettings s, Random rng, Queue<string> recent)
    {
        var pool = s.AnnounceIntros.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToList();
        if (pool.Count == 0) pool = [.. DefaultIntros];
        var fresh = pool.Where(i => !recent.Contains(i)).ToList();
        // Draws from lines not used lately; once all of them have been used recently, any line in
        // the pool may be picked again.
        var pick = (fresh.Count > 0 ? fresh : pool)[rng.Next((fresh.Count > 0 ? fresh : pool).Count)];
        recent.Enqueue(pick);
        while (recent.Count > Math.Min(5, pool.Count - 1)) recent.Dequeue();
        return pick;
    }

    /// <summary>
    ///  The spoken break: the opener, then the line. After an opener ending in a comma the line's own
    /// capital does not belong mid-sentence, so its first letter is lowercased.
    /// </summary>
    public static string Compose(string intro, string text)
    {
        // Only the text is trimmed; the intro is used as given.
        text = text.Trim();
        if (intro.Length == 0) return text;
        // For example, "Heads up," with "Stream ends at five" gives "Heads up, stream ends at
        // five". An intro without a trailing comma leaves the capital in place.
        if (intro.EndsWith(',') && text.Length > 0) text = char.ToLowerInvariant(text[0]) + text[1..];
        return intro + " " + text;
    }
}
