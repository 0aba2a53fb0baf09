using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Drops the dated day files older than the keep window: the per-ticker day folders
/// (<c>{TICKER}/data/{yyyyMMdd}/</c>) and the dated logs in the data root
/// (<c>signals_yyyyMMdd.csv</c>, <c>feed_health_yyyyMMdd.csv</c>, <c>polls_yyyyMMdd.csv</c>, …).
/// Week folders, undated files and each ticker's newest day are left alone; 0 days keeps everything.
/// </summary>
public static class DailyFiles
{
    /// <summary>Delete what is dated before <paramref name="today"/> minus <paramref name="keepDays"/>. Returns how many went.</summary>
    public static int Prune(string dataRoot, int keepDays, DateOnly today)
    {
        if (keepDays <= 0 || string.IsNullOrWhiteSpace(dataRoot) || !Directory.Exists(dataRoot)) return 0;
        var cutoff = today.AddDays(-keepDays);
        int removed = 0;
        foreach (var dir in Directory.EnumerateDirectories(dataRoot))
        {
            var data = Path.Combine(dir, "data");
            if (!Directory.Exists(data)) continue;
            // The newest day folder stays whatever its age: it may hold the only copy of the
            // files the builds wrote (historical_data.csv and the like).
            var days = Directory.EnumerateDirectories(data)
                .Select(day => (Path: day, Day: Dated(Path.GetFileName(day))))
                .Where(x => x.Day is not null).OrderBy(x => x.Day).ToList();
            foreach (var (day, d) in days.Take(days.Count - 1))
                if (d < cutoff && Try(() => Directory.Delete(day, true))) removed++;
        }
        foreach (var file in Directory.EnumerateFiles(dataRoot))
        {
            // The date is the last "_" part of the name: signals_20261201.csv.
            var name = Path.GetFileNameWithoutExtension(file);
            var cut = name.LastIndexOf('_');
            if (cut > 0 && Dated(name[(cut + 1)..]) is { } d && d < cutoff && Try(() => File.Delete(file))) removed++;
        }
        return removed;
    }

    private static DateOnly? Dated(string text) =>
        DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>A locked or read-only entry is skipped and not counted.</summary>
    private static bool Try(Action delete)
    {
        try { delete(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
