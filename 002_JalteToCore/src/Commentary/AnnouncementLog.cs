using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>
/// What the break reads have actually been doing. One file next to the settings, one month deep.
/// </summary>
/// <remarks>
///  SHAPE:
///   One file, keyed by day. The log's one job is to let the rest of the system ask "when did this
///  last play" and "how often did this one already play today".
///   Thirty days are kept; anything older is dropped on save.
/// </remarks>
public sealed class AnnouncementLog
{
    /// <summary>
    ///  Day key (one Eastern calendar date) → the plays that day, each as the announcement id, the
    /// moment it was sent and the exact text sent. Insertion order is the order they were played.
    /// </summary>
    public Dictionary<string, List<Play>> Days { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    ///  Where the log lives: the commentary folder, in its own file, apart from the settings file.
    /// </summary>
    public static string PathFor(string dataRoot) => Path.Combine(CommentarySettings.FolderFor(dataRoot), "announcements_log.json");

    /// <summary>Load the log; a missing or unreadable one is an empty log -- nothing has played.</summary>
    public static AnnouncementLog Load(string dataRoot)
    {
        // The try covers path building as well as the read, so a bad data root also yields an
        // empty log.
        try
        {
            var p = PathFor(dataRoot);
            // A file holding the JSON literal null deserializes to null and falls through to a
            // fresh empty log.
            if (File.Exists(p) && JsonSerializer.Deserialize<AnnouncementLog>(File.ReadAllText(p)) is { } log) return log;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { /* fine, start empty */ }
        // Reached for a missing file, a null document, or a caught read or parse failure.
        return new AnnouncementLog();
    }

    /// <summary>Persist, keeping only the last thirty days. A failed write is ignored; at worst a
    /// line repeats after the log is reloaded.</summary>
    public void Save(string dataRoot)
    {
        try
        {
            // Day keys are yyyy-MM-dd, so ordinal order is date order; the thirty newest keys
            // survive and the rest are removed from memory too, even if the write then fails.
            foreach (var k in Days.Keys.OrderByDescending(k => k, StringComparer.Ordinal).Skip(30).ToList())
                Days.Remove(k);
            Directory.CreateDirectory(CommentarySettings.FolderFor(dataRoot));
            var p = PathFor(dataRoot);
            // Writing to a side file first and then moving it over means a failed write leaves the
            // previous log whole.
            File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(p + ".tmp", p, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* fine */ }
    }

    /// <summary>
    ///  The calendar date of an Eastern moment, which is the unit the day caps count in.
    /// </summary>
    public static string DayKey(DateTimeOffset easternNow) => easternNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// An unknown day reads as no plays rather than an error.
    /// </summary>
    public IReadOnlyList<Play> On(string day) => Days.TryGetValue(day, out var p) ? p : [];

    public int PlayedOn(string day, string id) => On(day).Count(p => p.Id == id);

    /// <summary>
    /// Scans every kept day; null when the id has no play in the last thirty days.
    /// </summary>
    public DateTimeOffset? LastPlayed(string id) => Days.Values.SelectMany(v => v).Where(p => p.Id == id).Select(p => (DateTimeOffset?)p.At).Max();

    public void Add(string day, Play play)
    {
        // The day's list is created on first play, so an empty day never appears as a key.
        if (!Days.TryGetValue(day, out var list)) { list = []; Days[day] = list; }
        list.Add(play);
    }

    /// <summary>Forgets every play of <paramref name="id"/>, on every day.</summary>
    public void Remove(string id)
    {
        foreach (var day in Days.Keys.ToList())
            if (Days[day].RemoveAll(p => p.Id == id) > 0 && Days[day].Count == 0) Days.Remove(day);
    }

    public sealed record Play(string Id, DateTimeOffset At, string Text);
}
