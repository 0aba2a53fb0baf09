using System.Text.Json;

namespace JalteTo.Core.License;

/// <summary>
/// The local record of the disclaimer acceptance: which version was accepted and when, and for
/// which licence it has been recorded with the server (<c>appId|version</c>). Kept per Windows
/// user in %LOCALAPPDATA%\JalteTo, so it outlives a change of data folder.
/// </summary>
public sealed class DisclaimerAckFile
{
    public string? Version { get; set; }
    public DateTimeOffset? AcceptedUtc { get; set; }
    public string? RecordedFor { get; set; }

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTo", "disclaimer_ack.json");

    /// <summary>A missing or unreadable file gives an empty record.</summary>
    public static DisclaimerAckFile Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<DisclaimerAckFile>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    /// <summary>Stores that <paramref name="version"/> was accepted now.</summary>
    public static void Accepted(string version)
    {
        var file = Load();
        file.Version = version;
        file.AcceptedUtc = DateTimeOffset.UtcNow;
        file.Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
