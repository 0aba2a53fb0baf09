/*
 * Saves and restores one day's convergence tracker state as a JSON file under a data root. Save
 * takes a Snapshot of the tracker's started runs and its event log and hands it to Write, and Load
 * reads the same file back. A blank data root makes Save and Write do nothing and makes Load
 * return null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

// Persists the run table, one small file per day; restart restores it with
// history intact.
public sealed class ConvergenceSession
{
    public string Day { get; set; } = "";
    public List<ConvergenceRunRecord> Runs { get; set; } = new();
    public List<ConvergenceEvent> Log { get; set; } = new();

    /// <summary>
    /// Property names are written in camelCase and read case-insensitively; enums are written as
    /// camelCase strings, and integer enum values are also accepted on read.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// The invariant culture keeps the date digits in the file name the same whatever the machine's
    /// locale.
    /// </summary>
    public static string FilePath(string dataRoot, DateOnly day) =>
        Path.Combine(dataRoot, "convergence_session_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json");

    public static void Save(string dataRoot, DateOnly day, ConvergenceTracker tracker)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        Write(dataRoot, day, Snapshot(day, tracker));
    }

    public static ConvergenceSession Snapshot(DateOnly day, ConvergenceTracker tracker) => new()
    {
        Day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        // Only started runs are saved; idle slots are skipped.
        Runs = tracker.Runs.Where(r => r.Started).Select(ConvergenceRunRecord.From).ToList(),
        Log = tracker.Log.ToList(),
    };

    public static void Write(string dataRoot, DateOnly day, ConvergenceSession session)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        Directory.CreateDirectory(dataRoot);
        var path = FilePath(dataRoot, day);
        // Writing to a side file and then moving it over the target means an interrupted write
        // leaves the previous session file in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(session, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Returns null for a missing file, a Day mismatch, or an IO, JSON or access error; other
    /// exceptions still propagate.
    /// </summary>
    public static ConvergenceSession? Load(string dataRoot, DateOnly day)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dataRoot)) return null;
            var path = FilePath(dataRoot, day);
            if (!File.Exists(path)) return null;
            var session = JsonSerializer.Deserialize<ConvergenceSession>(File.ReadAllText(path), Json);
            // Only the day it was written belongs to this day (clock moved → fresh start).
            return session is not null && session.Day == day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ? session : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt session file must never break the page.
            return null;
        }
    }
}
