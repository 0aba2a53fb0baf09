using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>
/// The show's own numbers for one session, kept in the session folder as <c>session.json</c>:
/// checkpointed while it runs, with End written at goodbye. SessionReport reads it back.
/// </summary>
public sealed class SessionStats
{
    /// <summary>"manual", "scheduled" or "test".</summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset? End { get; set; }
    public bool Recorded { get; set; }
    public bool Streamed { get; set; }
    public int Parts { get; set; }
    /// <summary>The file name of the post text written for the video, if one was.</summary>
    public string? YouTubePost { get; set; }

    public int LinesMax { get; set; }
    public int LinesRiley { get; set; }
    public int VoiceErrors { get; set; }
    public int Flashes { get; set; }
    public int RoundupBands { get; set; }
    public int SlidersSkipped { get; set; }
    public int Dropped { get; set; }
    public int Roundups { get; set; }
    public int FollowUps { get; set; }
    public int Exchanges { get; set; }
    public int AiLines { get; set; }
    public int AiBanter { get; set; }
    public int AiErrors { get; set; }
    public int Headlines { get; set; }
    public int AnnouncementsPlanned { get; set; }

    public void Line(bool max) { if (max) LinesMax++; else LinesRiley++; }
    public void Flash() => Flashes++;
    public void RoundupBand() => RoundupBands++;
    public void SliderSkipped() => SlidersSkipped++;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public const string FileName = "session.json";

    /// <summary>The session's stats, or null when the folder has no readable session.json.</summary>
    public static SessionStats? Load(string dir)
    {
        try
        {
            var file = Path.Combine(dir, FileName);
            return File.Exists(file) ? JsonSerializer.Deserialize<SessionStats>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, FileName);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
