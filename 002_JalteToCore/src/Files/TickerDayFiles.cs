/*
 * Finds a ticker's files under <root>/<ticker>/data, whose subfolders are named either as
 * eight-digit days or as ISO week numbers, and also under <root>/Historical/data. Day lookups go
 * through DatedDirsNewestFirst. Week and historical lookups try candidate names from
 * HistoricalFolders, built from a given day folder and from today's local date. If those fail,
 * FindLatestWeekFile and FindAnalysisPath scan for the highest week number. Every lookup returns a
 * full path or null and creates no folders.
 */
using System.Globalization;
using System.Linq;

namespace JalteTo.Core.Files;

/// <summary>
/// Localiza as pastas e arquivos de um ticker em
/// &lt;raiz&gt;\&lt;TICKER&gt;\data\&lt;yyyyMMdd&gt; (dia) ou &lt;raiz&gt;\&lt;TICKER&gt;\data\&lt;semana ISO&gt; (semana).
/// </summary>
public static class TickerDayFiles
{
    public static string? FindLatestDayFolder(string dataRoot, string ticker)
        => DatedDirsNewestFirst(dataRoot, ticker).FirstOrDefault();

    /// <summary>
    /// Returns the file from the newest day folder that has it, so an older day is used when the
    /// latest day lacks the file.
    /// </summary>
    public static string? FindLatestFile(string dataRoot, string ticker, string fileName)
    {
        foreach (var dir in DatedDirsNewestFirst(dataRoot, ticker))
        {
            var path = Path.Combine(dir, fileName);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Lazy, so nothing touches the disk until it is enumerated. Only names of exactly eight digits
    /// count, and because they are yyyyMMdd, a descending ordinal sort puts the newest day first.
    /// </summary>
    private static IEnumerable<string> DatedDirsNewestFirst(string dataRoot, string ticker)
    {
        var root = Path.Combine(dataRoot, ticker, "data");
        if (!Directory.Exists(root))
            yield break;

        var dirs = Directory.EnumerateDirectories(root)
            .Where(d =>
            {
                var name = Path.GetFileName(d);
                return name.Length == 8 && name.All(char.IsDigit);
            })
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal);

        foreach (var dir in dirs)
            yield return dir;
    }

    public static string? FindHistoricalFile(string dataRoot, string fileName, string? dayFolder)
    {
        var root = Path.Combine(dataRoot, "Historical", "data");
        foreach (var folder in HistoricalFolders(dayFolder))
        {
            var path = Path.Combine(root, folder, fileName);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Pads single-digit weeks, so week 7 gives "07" and week 23 stays "23".
    /// </summary>
    public static string WeekFolderName(DateTime date) => ISOWeek(date).PadLeft(2, '0');

    public static string? FindTickerWeekFile(string dataRoot, string ticker, string fileName, string? dayFolder)
    {
        var root = Path.Combine(dataRoot, ticker, "data");
        foreach (var folder in HistoricalFolders(dayFolder))
        {
            var path = Path.Combine(root, folder, fileName);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    public static string? FindLatestWeekFile(
        string dataRoot, string ticker, string fileName, string? dayFolder, bool alsoTickerRoot = false)
    {
        var found = FindTickerWeekFile(dataRoot, ticker, fileName, dayFolder);
        if (found != null)
            return found;

        var root = Path.Combine(dataRoot, ticker, "data");
        if (Directory.Exists(root))
        {
            string? best = null;
            var bestWeek = -1;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                // Only names parsing to 1–53 count, which excludes the eight-digit day folders.
                // The highest week wins, and because the test is >=, whichever of two equal
                // numbers such as "7" and "07" is enumerated last is kept.
                if (int.TryParse(Path.GetFileName(dir), out var week) && week >= 1 && week <= 53)
                {
                    var path = Path.Combine(dir, fileName);
                    if (File.Exists(path) && week >= bestWeek)
                    {
                        bestWeek = week;
                        best = path;
                    }
                }
            }
            if (best != null)
                return best;
        }

        // Last resort, used only when asked: the file sitting directly in the ticker folder,
        // outside data.
        if (alsoTickerRoot)
        {
            var path = Path.Combine(dataRoot, ticker, fileName);
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Collects folder names to try, without duplicates or blanks: the day folder's own name and
    /// its ISO week both padded and unpadded, then the same three for today's local date. A day in
    /// week 7 offers "07" and "7"; in week 23 both forms are "23" and the set keeps one.
    /// </summary>
    private static IEnumerable<string> HistoricalFolders(string? dayFolder)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Offer(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
                seen.Add(name);
        }

        // A day folder whose name is not a yyyyMMdd date contributes nothing, leaving only today's
        // names.
        if (dayFolder != null &&
            DateTime.TryParseExact(Path.GetFileName(dayFolder), "yyyyMMdd", null, DateTimeStyles.None, out var day))
        {
            Offer(Path.GetFileName(dayFolder));
            Offer(ISOWeek(day).PadLeft(2, '0'));
            Offer(ISOWeek(day));
        }
        Offer(DateTime.Now.ToString("yyyyMMdd"));
        Offer(ISOWeek(DateTime.Now).PadLeft(2, '0'));
        Offer(ISOWeek(DateTime.Now));
        return seen;
    }

    public static string? FindAnalysisPath(string dataRoot, string ticker, string? dayFolder)
    {
        var root = Path.Combine(dataRoot, ticker, "data");
        var weeks = new List<string>();
        if (dayFolder != null &&
            DateTime.TryParseExact(Path.GetFileName(dayFolder), "yyyyMMdd", null, DateTimeStyles.None, out var day))
            weeks.Add(ISOWeek(day));
        weeks.Add(ISOWeek(DateTime.Now));

        foreach (var week in weeks.Distinct())
        {
            // Tries the week as written and zero-padded, so week 7 checks "7" and then "07".
            foreach (var name in new[] { week, week.PadLeft(2, '0'), week.TrimStart('0') })
            {
                if (string.IsNullOrEmpty(name)) continue;
                var path = Path.Combine(root, name, "analysis.csv");
                if (File.Exists(path))
                    return path;
            }
        }

        // If neither the given day's week nor the current week has analysis.csv, scans all
        // week-numbered folders and keeps the highest one, as FindLatestWeekFile does.
        if (!Directory.Exists(root))
            return null;

        string? best = null;
        var bestWeek = -1;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (int.TryParse(Path.GetFileName(dir), out var w) && w >= 1 && w <= 53)
            {
                var path = Path.Combine(dir, "analysis.csv");
                if (File.Exists(path) && w >= bestWeek)
                {
                    bestWeek = w;
                    best = path;
                }
            }
        }
        return best;
    }

    private static string ISOWeek(DateTime date)
        => System.Globalization.ISOWeek.GetWeekOfYear(date).ToString();
}
