using System.IO;
using System.Text.Json;

namespace JalteTo.App.Services;

/// <summary>
/// Today's Go Live answer for scheduled commentary: "stream", "no-stream" or "record-only", or
/// null while it hasn't been given today. A streaming session goes live only with today's
/// "stream". The answers are kept a day each for the last week in
/// %LOCALAPPDATA%\JalteTo\streaming_consent.json.
/// </summary>
public static class StreamingConsent
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTo", "streaming_consent.json");
    private static readonly SemaphoreSlim Gate = new(1, 1);   // one file write at a time
    private static readonly object Sync = new();
    private static Dictionary<string, string>? _days;
    private static bool _dirty;

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>Today's answer, or null while unanswered. Setting it records today's answer and saves it.</summary>
    public static string? TodayChoice
    {
        get { lock (Sync) return Days().TryGetValue(Today, out var c) ? c : null; }
        set
        {
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(value)) Days().Remove(Today);
                else Days()[Today] = value.Trim();
                _dirty = true;
            }
            _ = FlushAsync();
        }
    }

    /// <summary>Writes answers not yet saved, keeping only the last seven days. Never throws.</summary>
    public static async Task FlushAsync()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            string json;
            lock (Sync)
            {
                if (!_dirty) return;
                var cutoff = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
                foreach (var day in Days().Keys.Where(d => string.CompareOrdinal(d, cutoff) < 0).ToList())
                    _days!.Remove(day);
                json = JsonSerializer.Serialize(_days);
                _dirty = false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath, json).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { lock (Sync) _dirty = true; }
        finally { Gate.Release(); }
    }

    private static Dictionary<string, string> Days()
    {
        if (_days != null) return _days;
        try
        {
            if (File.Exists(FilePath))
                _days = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return _days ??= new();
    }
}
