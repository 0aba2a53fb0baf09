namespace JalteTo.Core.Commentary;

/// <summary>The music library under data/commentary/music, and which track a slider or a session bumper plays.</summary>
public static class SliderMusic
{
    private static readonly string[] Extensions = [".mp3", ".wav", ".ogg", ".m4a"];

    /// <summary>The choice that means no music.</summary>
    public const string None = "none";

    public static string FolderFor(string dataRoot) => Path.Combine(CommentarySettings.FolderFor(dataRoot), "music");

    /// <summary>Whether a file name is a playable track (by extension).</summary>
    public static bool IsTrack(string name) => Extensions.Contains(Path.GetExtension(name ?? ""), StringComparer.OrdinalIgnoreCase);

    /// <summary>The track file names in the folder, sorted; empty when there is no folder.</summary>
    public static IReadOnlyList<string> Tracks(string? folder)
    {
        try
        {
            if (folder is null || !Directory.Exists(folder)) return [];
            return Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>().Where(IsTrack)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The chosen track when it is in the library, nothing for <see cref="None"/>, else a
    /// random track whose name mentions the slider kind, else any track.</summary>
    public static string? Choose(IReadOnlyList<string> tracks, string? choice, SliderKind kind, Random rng)
    {
        if (Pick(tracks, choice, out var chosen)) return chosen;
        var own = tracks.Where(t => t.Contains(kind.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
        return Any(own.Count > 0 ? own : tracks, rng);
    }

    /// <summary>The session's own choice, else the default choice, else a random track whose name
    /// says intro or outro; null when none fits.</summary>
    public static string? ChooseSegment(IReadOnlyList<string> tracks, string? sessionChoice, string? defaultChoice, bool intro, Random rng)
    {
        if (Pick(tracks, sessionChoice, out var chosen) || Pick(tracks, defaultChoice, out chosen)) return chosen;
        return Any(tracks.Where(t => t.Contains(intro ? "intro" : "outro", StringComparison.OrdinalIgnoreCase)).ToList(), rng);
    }

    /// <summary>True when the choice settles it: a track of the library, or no music.</summary>
    private static bool Pick(IReadOnlyList<string> tracks, string? choice, out string? track)
    {
        track = null;
        if (string.IsNullOrWhiteSpace(choice)) return false;
        if (choice.Equals(None, StringComparison.OrdinalIgnoreCase)) return true;
        track = tracks.FirstOrDefault(t => t.Equals(choice.Trim(), StringComparison.OrdinalIgnoreCase));
        return track != null;
    }

    private static string? Any(IReadOnlyList<string> tracks, Random rng) => tracks.Count == 0 ? null : tracks[rng.Next(tracks.Count)];
}
