using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace JalteTo.Core.Community;

/// <summary>
/// The SERVER'S record of which shareable gestures have already been
/// announced to the Community — so the same one can't be posted twice, even
/// if someone sides a setup, runs the backtest AND replays it to get four
/// "shareable" rows. Those are one save's worth of work, announced once.
///
/// Day-scoped, and inside <c>data_root</c> — the one folder a tray preset
/// swaps, since every saved result already lives there (a second root was
/// rejected: it would desync the retention / storage-cap / import-deletion
/// paths for a few KB). What the announcement references — the artifact
/// id / blob path — lives in the share API, never on disk here: the
/// receipts file hands nothing to a JS route.
/// </summary>
public sealed class ShareMarks
{
    /// <summary>
    /// key → when its announcement was posted (so a later edit knows its
    /// original "shared on" date — the corrections design's whole point is
    /// that history still says WHEN something happened).
    /// </summary>
    public Dictionary<string, DateTimeOffset> Posted { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Always overwritten by Load with the day it was asked for, so a file's stored Day never
    /// decides which day a record belongs to.
    /// </summary>
    public DateOnly Day { get; set; }

    // Keys name the gesture, not the run: correcting a row keeps its key
    // (the row id survives a correction), so a fixed backtest can't launder a
    // second setup announcement once the first has been posted. Scoped to the
    // same key on purpose — same scope, one posting rule either way.
    public static string SetupKey(string rowId) => $"setup|{rowId}";

    /// <summary>
    /// A null trigger time folds to 0, so every untimed share of one ticker and cube collapses onto
    /// one key. The ticker is uppercased so "aapl" and "AAPL" match.
    /// </summary>
    public static string ConvergenceKey(string ticker, string cubeId, DateTimeOffset? triggerAt) =>
        $"cube|{ticker.ToUpperInvariant()}|{cubeId}|{(triggerAt?.ToUnixTimeSeconds() ?? 0)}";

    public static string SwingKey(string runKey) => $"swing|{runKey}";

    /// <summary>
    /// Null means not yet announced on this record's day; a mark from an earlier day lives in
    /// another file and is not seen here.
    /// </summary>
    public DateTimeOffset? When(string key) =>
        Posted.TryGetValue(key, out var at) ? at : (DateTimeOffset?)null;

    public void Mark(string key, DateTimeOffset at) => Posted[key] = at;

    // ---- persistence ----

    public static string FilePath(string dataRoot, DateOnly day) =>
        Path.Combine(dataRoot, $"shared_rows_{day:yyyyMMdd}.json");

    /// <summary>
    /// Every failure path (blank root, no file, unreadable file, bad JSON, a null result) returns
    /// an empty record for the day, so callers never get null.
    /// </summary>
    public static ShareMarks Load(string dataRoot, DateOnly day)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return new ShareMarks { Day = day };
        try
        {
            var path = FilePath(dataRoot, day);
            if (File.Exists(path))
            {
                var m = JsonSerializer.Deserialize<ShareMarks>(File.ReadAllText(path));
                if (m is not null)
                {
                    m.Day = day;
                    // Deserialization builds the dictionary with the default comparer, or leaves
                    // it null; rebuilding it with Ordinal keeps lookups exact and matches a fresh
                    // instance.
                    m.Posted = new Dictionary<string, DateTimeOffset>(m.Posted ?? new(), StringComparer.Ordinal);
                    return m;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new ShareMarks { Day = day };
    }

    public void Save(string dataRoot)
    {
        // With no data root nothing is persisted, so marks last only in memory and a later Load of
        // that day starts empty.
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            Directory.CreateDirectory(dataRoot);
            // One file per day, taken from Day, so saving after midnight with an old record writes
            // to the old day's file.
            File.WriteAllText(FilePath(dataRoot, Day), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
