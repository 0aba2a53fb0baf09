using System.IO;
using System.Text.Json;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// The recorded sounds folder: one subfolder per voice (sounds\max, sounds\riley) holding short
/// WAVs named by what they are (laugh_01.wav, chuckle_01.wav, sigh_01.wav, gasp_01.wav).
/// </summary>
public sealed class SoundBank(string folder)
{
    private static readonly string[] Voices = ["max", "riley"];
    private static readonly (string Cue, string[] Prefixes)[] Cues =
    [
        ("laughs", ["laugh_", "chuckle_"]), ("chuckles", ["chuckle_", "laugh_"]), ("sighs", ["sigh_"]), ("gasps", ["gasp_"]),
    ];

    public string Folder => folder;

    public static string FolderFor(string dataRoot) => Path.Combine(dataRoot, "sounds");

    public string VoiceFolder(string voice) => Path.Combine(folder, voice);

    public void EnsureFolders()
    {
        foreach (var v in Voices) Directory.CreateDirectory(VoiceFolder(v));
    }

    /// <summary>The voice's WAVs for a cue ("laughs" also takes chuckles, and the other way round).</summary>
    public IReadOnlyList<string> Files(string voice, string cue)
    {
        var dir = VoiceFolder(voice);
        var prefixes = Cues.FirstOrDefault(c => c.Cue == cue).Prefixes ?? [cue.TrimEnd('s') + "_"];
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.wav").Where(f => prefixes.Any(p => Path.GetFileName(f).StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList()
            : [];
    }

    public bool Has(string voice, string cue) => Files(voice, cue).Count > 0;

    /// <summary>"2 laughs · 1 chuckle · 0 sighs · 0 gasps" for the voice.</summary>
    public string Summary(string voice)
    {
        var dir = VoiceFolder(voice);
        var all = Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.wav").Select(Path.GetFileName).ToList() : [];
        return string.Join(" · ", new[] { "laugh", "chuckle", "sigh", "gasp" }.Select(k =>
        {
            var n = all.Count(f => f!.StartsWith(k + "_", StringComparison.OrdinalIgnoreCase));
            return n + " " + k + (n == 1 ? "" : "s");
        }));
    }
}

/// <summary>One prepared filler story: a headline and its two-voice script.</summary>
public sealed class FillerStory
{
    public string Id { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string Headline { get; set; } = "";
    public string Source { get; set; } = "";
    public string? Tag { get; set; }
    public DateTimeOffset At { get; set; }
    public string Max { get; set; } = "";
    public string Riley { get; set; } = "";
    /// <summary>True when the Ollama model wrote the script rather than the templates.</summary>
    public bool ByModel { get; set; }
    public bool Used { get; set; }
}

/// <summary>
/// The day's filler file: news stories prepared before the session, voiced in quiet stretches.
/// Saved as filler-yyyy-MM-dd.json under the data folder's commentary folder.
/// </summary>
public sealed class FillerBook
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Day { get; set; } = "";
    public DateTimeOffset PreparedAt { get; set; }
    public List<FillerStory> Stories { get; set; } = new();

    /// <summary>The next story not yet played; null when all are used.</summary>
    public FillerStory? Next() => Stories.FirstOrDefault(s => !s.Used);

    public static string PathFor(string dataRoot, DateOnly day) =>
        Path.Combine(dataRoot, "commentary", "filler-" + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".json");

    /// <summary>The day's file; null when there is none or it can't be read.</summary>
    public static FillerBook? Load(string dataRoot, DateOnly day)
    {
        try { return JsonSerializer.Deserialize<FillerBook>(File.ReadAllText(PathFor(dataRoot, day))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(string dataRoot, DateOnly day)
    {
        var path = PathFor(dataRoot, day);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }

    /// <summary>
    /// Up to <paramref name="count"/> stories, newest first, watched tickers before the rest, one
    /// per headline, skipping wide round-ups tagged with more than four symbols.
    /// </summary>
    public static List<NewsItem> Choose(IReadOnlyList<NewsItem> items, ISet<string> watched, int count) =>
        items.Where(n => n.Symbols.Count is > 0 and <= 4)
             .GroupBy(n => n.Headline.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First())
             .OrderByDescending(n => n.Symbols.Any(watched.Contains)).ThenByDescending(n => n.At)
             .Take(count).ToList();

    /// <summary>The template script: Max reads the headline under the company name, Riley adds why it can matter.</summary>
    public static (string Max, string Riley) Template(NewsItem n, string ticker, string friendly, Random rng)
    {
        var who = string.IsNullOrWhiteSpace(friendly) ? ticker : friendly;
        string[] lead = [$"News on {who}: {n.Headline}.", $"Here's a story on {who}. {n.Headline}.", $"{who} in the headlines: {n.Headline}."];
        string[] follow = ["Worth keeping an eye on how the stock takes that today.", "That's the kind of headline that can move it, so watch the volume.", "We'll see if the price cares."];
        return (lead[rng.Next(lead.Length)].Replace("..", "."), follow[rng.Next(follow.Length)]);
    }
}
