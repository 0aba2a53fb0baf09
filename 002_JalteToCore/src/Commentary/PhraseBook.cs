using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// The phrase banks the templates draw from: the built-in lead-ins, tails and transitions, plus
/// the viewer's own lines from data/commentary/phrases.json (<c>{"bank key": ["line", …], "avoid": ["phrase", …]}</c>).
/// A viewer's line joins its bank; a line with an unknown placeholder, or for a bank key that
/// can't exist, is skipped.
/// </summary>
public sealed class PhraseBook
{
    /// <summary>The book in use; the built-in one until a phrases.json is loaded.</summary>
    public static PhraseBook Current { get; set; } = new();

    private static readonly HashSet<string> Placeholders =
        ["ticker", "name", "detail", "move", "price", "fail", "window", "target", "elapsed", "tokens", "entry"];

    private static readonly string[] Transitions = ["Meanwhile,", "Over on", "Switching to", "Elsewhere on the board,", "Quick one:", "Next up,"];

    private static readonly Dictionary<PhraseTone, string[]> LeadIns = new()
    {
        [PhraseTone.Win] = ["There it is.", "Called it.", "Nice one."],
        [PhraseTone.Loss] = ["That one's done.", "Not this time."],
        [PhraseTone.Trigger] = ["Here we go.", "Heads up.", "It's live."],
        [PhraseTone.Watch] = ["Keep an eye here.", "Worth watching."],
        [PhraseTone.Tension] = ["Getting close.", "Tight now."],
        [PhraseTone.Move] = ["Look at this.", "On the move."],
        [PhraseTone.Info] = ["For the record,", "Quick note:"],
    };

    private static readonly Dictionary<PhraseTone, string[]> Tails = new()
    {
        [PhraseTone.Win] = ["Clean.", "That's the plan working."],
        [PhraseTone.Loss] = ["On to the next.", "It happens."],
        [PhraseTone.Trigger] = ["Let's see if it holds.", "Clock's running."],
        [PhraseTone.Watch] = ["One more piece to go."],
        [PhraseTone.Tension] = ["Fingers crossed.", "This is the moment."],
        [PhraseTone.Move] = ["Buyers or sellers, someone's in a hurry."],
        [PhraseTone.Info] = ["Just so you know."],
    };

    private readonly Dictionary<string, List<string>> _own = new(StringComparer.Ordinal);

    /// <summary>Phrases not to repeat back to back.</summary>
    public IReadOnlyList<string> Avoid { get; private set; } = [];
    /// <summary>The viewer's lines in use.</summary>
    public int Added { get; private set; }
    /// <summary>The viewer's lines skipped; -1 when phrases.json couldn't be read.</summary>
    public int Skipped { get; private set; }

    public static string PathFor(string dataRoot) => Path.Combine(CommentarySettings.FolderFor(dataRoot), "phrases.json");

    /// <summary>The built-in book plus the viewer's phrases.json, when there is one.</summary>
    public static PhraseBook Load(string dataRoot)
    {
        var book = new PhraseBook();
        var file = PathFor(dataRoot);
        if (!File.Exists(file)) return book;
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(file)) ?? new();
            foreach (var (key, lines) in raw)
            {
                if (key == "avoid") { book.Avoid = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList(); continue; }
                foreach (var line in lines.Select(l => (l ?? "").Trim()).Where(l => l.Length > 0))
                {
                    if (KnownKey(key) && Regex.Matches(line, @"\{(\w+)\}").All(m => Placeholders.Contains(m.Groups[1].Value)))
                    {
                        (book._own.TryGetValue(key, out var l) ? l : book._own[key] = new()).Add(line);
                        book.Added++;
                    }
                    else book.Skipped++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { book.Skipped = -1; }
        return book;
    }

    /// <summary>Template banks are short lower-case ids; lead-ins and tails go by tone.</summary>
    private static bool KnownKey(string key) =>
        key == "lead:transition" || Regex.IsMatch(key, "^[a-z][a-z0-9]*$")
        || (key.Split(':') is [ "lead" or "tail", var tone ] && Enum.TryParse<PhraseTone>(tone, out var t) && t != PhraseTone.None && tone == t.ToString());

    /// <summary>The bank's lines: the built-in ones given by the template plus the viewer's own.</summary>
    public IReadOnlyList<string> Options(string key, IReadOnlyList<string> builtIn)
        => _own.TryGetValue(key, out var own) ? [.. builtIn, .. own] : builtIn;

    public IReadOnlyList<string> TransitionsFor() => Options("lead:transition", Transitions);
    public IReadOnlyList<string> LeadInsFor(PhraseTone tone) => Options("lead:" + tone, LeadIns.GetValueOrDefault(tone, []));
    public IReadOnlyList<string> TailsFor(PhraseTone tone) => Options("tail:" + tone, Tails.GetValueOrDefault(tone, []));
}
