using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Remembers what it has already said, so it is not the same sentence at the same
/// moment every day.
///
/// WHY THIS EXISTS: people tune in to hours of continuous stream and it has to
/// feel alive over all of it, not just the first ten minutes.
///
/// WHAT'S REMEMBERED, and why different scales:
///
///   exact    the same template said for the same key, within the last half hour.
///   shape    how it BEGINS, compared against the last ten lines for any key. Two
///            sentences that open the same way back to back sound canned even when
///            the rest differs.
///   fatigue  a tiring word used too often in the last ten minutes, anywhere.
///
/// This is a soft penalty rather than a ban. A small rotation has to repeat something
/// or it never speaks at all. It prefers an unused line, and still speaks when none
/// is left.
/// </summary>
public sealed class PhraseMemory
{
    /// <summary>
    /// Counts entries still held, at most 300 after trimming, not every line ever used.
    /// </summary>
    public int Count => _used.Count;

    /// <summary>
    /// What a template opens with: its first three words, lower-cased, with each
    /// {placeholder} counted as one word.
    /// </summary>
    public static string StartOf(string template)
    {
        // Only lower-case ASCII letters and apostrophes form words after lowering, so digits,
        // punctuation and accented letters are skipped; a template with none of these gives an
        // empty start.
        var words = Regex.Matches(template.ToLowerInvariant(), @"\{\w+\}|[a-z']+")
            .Select(m => m.Value)
            .Take(3);
        // Shorter templates give fewer than three words, so a two-word template matches only
        // another with the same two-word opening.
        return string.Join(" ", words);
    }

    /// <summary>
    /// How much to count against a candidate: 0 for a line not heard recently, and
    /// more for each thing about it that has been heard recently.
    ///
    /// Three different memories are added together rather than one taking the larger,
    /// because these are three independent ways for the stream to sound repetitive.
    /// </summary>
    public double Penalty(string key, string template, DateTimeOffset now,
                          IEnumerable<string>? avoid = null)
    {
        // Zero means nothing counts against the line; callers compare these totals across
        // candidates, so the weights below are relative.
        double penalty = 0;

        // The most recent use of this exact key and template pair decides; the same template under
        // another key is not an exact repeat.
        var exact = _used.LastOrDefault(u => u.Key == key && u.Template == template);
        if (exact is not null)
        {
            // Heaviest right after it was said, decaying over half an hour, so that
            // "never again" becomes "not until it has had time to sound fresh".
            var age = (now - exact.At).TotalMinutes;
            // At least 100 while under 30 minutes old, e.g. 110 at 25 minutes and 160 just after
            // use; nothing at 30 minutes or later. A future timestamp gives a negative age and
            // more than 160.
            if (age < 30) penalty += 100 + (30 - age) * 2;
        }

        // How it OPENS, rather than what it is about: a line that starts like one of the
        // last ten sounds like the same sentence twice to a listener.
        var start = StartOf(template);
        // An empty start is never compared, so templates without words can't all penalise each
        // other.
        if (start.Length > 0 && _used.TakeLast(10).Any(u => u.Start == start)) penalty += 30;

        // Count how often each tiring word appeared in the last ten minutes, across
        // everything. A word already heard twice or more costs extra each time it
        // would come up again.
        var lowered = template.ToLowerInvariant();
        // Matched against the whole stored template text; placeholders are not filled, so fatigue
        // counts only words written in the template itself.
        var recent = _used.Where(u => (now - u.At).TotalMinutes < 10)
                          .Select(u => u.Template.ToLowerInvariant())
                          .ToList();

        // Single-character words are ignored and duplicates across the built-in and caller lists
        // are counted once, so no word adds more than 20.
        foreach (var word in Fatigue.Concat(avoid ?? Array.Empty<string>()).Where(w => w.Length > 1).Distinct())
        {
            // The third use within ten minutes is what costs: two earlier uses must already be in
            // the window, not one.
            if (Has(lowered, word) && recent.Count(r => Has(r, word)) >= 2) penalty += 20;
        }

        return penalty;
    }

    /// <summary>
    /// Keeps the entries in the order they were added; LastOrDefault and TakeLast rely on that
    /// order matching time.
    /// </summary>
    public void Use(string key, string template, DateTimeOffset now)
    {
        _used.Add(new Used(now, key, template, StartOf(template)));
        // The oldest entries are dropped past 300, so at a steady enough pace an exact repeat
        // under half an hour old can fall out and go unpenalised.
        if (_used.Count > 300) _used.RemoveRange(0, _used.Count - 300);
    }

    /// <summary>
    /// The phrases that wear thin when said too often though they are not wrong.
    ///
    /// These are the open words that make commentary sound canned; "because" is left
    /// out on purpose, since a sentence that means something needs its connective words.
    /// </summary>
    public static readonly string[] Fatigue =
    {
        "nice", "big", "huge", "watch", "clean", "boom", "textbook",
        "heads up", "quick", "right there", "so close", "come on",
        "look at that", "here we go", "there it is", "keep an eye", "worth",
    };

    readonly List<Used> _used = [];

    /// <summary>
    /// Lookarounds on a-z only, so "big" matches in "big." and "big-time" but not inside "bigger";
    /// multi-word phrases must match their spacing exactly.
    /// </summary>
    static bool Has(string text, string word) =>
        Regex.IsMatch(text, @"(?<![a-z])" + Regex.Escape(word.ToLowerInvariant()) + @"(?![a-z])");

    sealed record Used(DateTimeOffset At, string Key, string Template, string Start);
}
